/*
 * Shows one MziArticle in a panel that slides in from one edge of a parent control, then docks to
 * that edge once it is fully open. Attach gives the panel its first size and adds it to the
 * parent. The Edge setter arranges the grip strip and the content panel and records the remembered
 * size. Show places the panel just off-screen and moves it in, either at once or over timer ticks,
 * before OnOpened re-docks it. Status moves from Closed to Opening to Open and back to Closed, and
 * Show and Hide check it so they do not run twice. Handlers on the content panel keep Text in step
 * with the article's caption, and saving and loading go through SaveableHelper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The drawn panel itself, kept out of the designer toolbox, which saves itself to XML and can
	/// be cloned as an IMziObject.
	/// </summary>
	[ToolboxItem(false)]
    [AceObjectImage("Solvelin.Ace.UI.Resources.drawnpanel.png;Mzi")]
    public class DrawnPanel : System.Windows.Forms.Panel, IMziObject, ISaveable, System.ICloneable
    {
        /// <summary>
        /// Every panel starts Closed, so the first Show passes its status check.
        /// </summary>
        private DrawnPanelStatus m_Status = DrawnPanelStatus.Closed;

        private GripPanel m_GripPanel;
        private MziSplitterPanel m_ContentPanel;

        private System.Windows.Forms.Control m_Parent;

        /// <summary>
        /// A remembered size of zero means the panel has not been sized yet, and Attach and the
        /// Edge setter then pick a default.
        /// </summary>
        private int m_PanelWidth;
        private int m_PanelHeight;   
        /// <summary>
        /// Number of steps the slide-in is divided into; used as the divisor for the per-tick
        /// movement in Show.
        /// </summary>
        private int m_NumberOfSteps = 5;

        private Edge m_Edge;
        private bool m_WasDownOnMe;
        private bool m_AutoHide = true;
        
        private string m_Id;

        public DrawnPanel()
        {
            Visible = false;

            AllowDrop = true;

            m_ContentPanel = new MziSplitterPanel();
            m_ContentPanel.Mode = MziSplitterPanel.PanelMode.DrawnPanel;
            m_ContentPanel.BackColor = SystemColors.ControlLightLight;
            m_ContentPanel.ControlAdded += HandleControlAdded;
            m_ContentPanel.ControlRemoved += HandleControlRemoved;
            Controls.Add(m_ContentPanel);

            DragLeave += HandleDragLeave;

            m_GripPanel = new GripPanel(this);
            Controls.Add(m_GripPanel);
            
            // This must come after both child panels exist, because the Edge setter and OnResize
            // read m_GripPanel and m_ContentPanel.
            Edge = Edge.Left;
        }

        void HandleDragLeave(object sender, EventArgs e)
        {
            if (AutoHide == false)
            {
                return;
            }
        }

        internal MziSplitterPanel ContentPanel
        {
            get { return m_ContentPanel; }
        }

        public DrawnPanelStatus Status
        {
            get { return m_Status; }
            // StatusChanged is raised only on a real change, so setting the same status again is
            // silent.
            private set 
            {
                if (m_Status == value)
                {
                    return;
                }
                m_Status = value;
                OnStatusChanged();
            }
        }

        public event EventHandler StatusChanged;

        protected void OnStatusChanged()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, EventArgs.Empty);
            }
        }

        void HandleControlRemoved(object sender, ControlEventArgs e)
        {
            // We expect to have zero controls at this point, and we can be delete ourselves
            Trace.Assert(m_ContentPanel.Controls.Count == 0);

            // When the content panel belongs to a page, removing its control also takes this panel
            // out of that page's DrawnPanelCollection; otherwise the panel stays, shows the
            // placeholder caption and hides.
            var page = MziPage.GetPage(m_ContentPanel);
            if (page != null)
            {
                if (e.Control is MziArticle)
                {
                    ((MziArticle)e.Control).TextChanged -= HandleArticleTextChanged;
                }
                page.DrawnPanelCollection.Remove(this);               
            }            
            else
            {
                // In case of article
                var article = e.Control as MziArticle;
                Text = Locale.GetString("מאמר ריק");
                if (article != null)
                {
                    article.TextChanged -= HandleArticleTextChanged;
                }

                // Hide only acts when the panel is visible, attached and Open, so this may do
                // nothing on a panel that is already closed.
                Hide();
                OnTextChanged(EventArgs.Empty);
                MziGui.Dirty = true;
            }
        }

        void HandleControlAdded(object sender, ControlEventArgs e)
        {
            // Only articles change the caption and the header buttons; any other control just
            // marks the document dirty.
            if (e.Control is MziArticle)
            {
                var article = (MziArticle)e.Control;
                Text = article.Text;

                article.ShowPin = true;
                article.ShowMaximizeButton = false;
                article.ShowDockButton = false;

                OnTextChanged(EventArgs.Empty);

                // We must hook article's text change event to update drawn panel caption.
                article.TextChanged += HandleArticleTextChanged;
            }
            else
            {
                MziGui.Dirty = true;
            }
        }

        void HandleArticleTextChanged(object sender, EventArgs e)
        {
            MziArticle article = null;
            // Reads the article from the content panel rather than from sender, so the caption
            // always follows whatever article is now first in the panel.
            if (m_ContentPanel.Controls.Count > 0)
            {
                article = m_ContentPanel.Controls[0] as MziArticle;
            }

            if (article != null)
            {
                Text = article.Text;
            }
            else
            {
                // We must have no article in mzi panel - at leaset we proceed.
                Text = Locale.GetString("מאמר ריק");
            }
            OnTextChanged(EventArgs.Empty);
        }

        public void Attach(System.Windows.Forms.Control parent)
        {
            if (parent == null)
            {
                throw new AceNullParameterException("parent");
            }

            m_Parent = parent;

            // These screen sizes are used only when this panel has no top-level control yet;
            // otherwise the parent's size is used.
            var appWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            var appHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

            int marginX, marginY;

            if (TopLevelControl == null)
            {
                // A default size is one fifth of the reference size, for example 1920 / 5 = 384
                // pixels on a 1920-wide screen.
                marginX = appWidth / 5;
                marginY = appHeight / 5;
            }
            else
            {
                marginX = parent.Width / 5;
                marginY = parent.Height / 5;
            }

            // Only the size along the docking direction is set: height for Top or Bottom, width
            // for Left or Right. A stored zero is replaced by the default and then remembered.
            switch (Edge)
            {
                case Edge.Top:
                    if (PanelHeight == 0)
                    {
                        Height = marginY;
                        m_PanelHeight = Height;
                    }
                    else
                    {
                        Height = PanelHeight;
                    }
                    break;
                case Edge.Bottom:
                    if (PanelHeight == 0)
                    {
                        Height = marginY;
                        m_PanelHeight = Height;
                    }
                    else
                    {
                        Height = PanelHeight;
                    }
                    break;
                case Edge.Left:
                    if (PanelWidth == 0)
                    {
                        Width = marginX;
                        m_PanelWidth = Width;
                    }
                    else
                    {
                        Width = PanelWidth;
                    }
                    break;
                case Edge.Right:
                    if (PanelWidth == 0)
                    {
                        Width = marginX;
                        m_PanelWidth = Width;
                    }
                    else
                    {
                        Width = PanelWidth;
                    }
                    break;
            }

            // The panel is added to the parent and brought to the front so that it draws above the
            // parent's other children.
            m_Parent.Controls.Add(this);
            BringToFront();
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("רוחב")]
        [Saveable]
        [DefaultValue(0)]
        public int PanelWidth
        {
            get { return m_PanelWidth; }
            set 
            {
                // An equal value returns early, so the document is not marked dirty.
                if( m_PanelWidth == value) 
                {
                    return;
                }
                // The stored width is always updated, but it changes the real Width only when the
                // panel is docked to a side; for Top or Bottom it is kept for a later change of
                // edge.
                if (Edge == Edge.Left || Edge == Edge.Right)
                {
                    Width = value;
                }
                m_PanelWidth = value;

                MziGui.Dirty = true;
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("גובה")]
        [Saveable]
        [DefaultValue(0)]
        public int PanelHeight
        {
            get { return m_PanelHeight; }
            set {
                if (m_PanelHeight == value)
                { 
                    return; 

                }
                // Same rule as PanelWidth: the real Height changes only for Top or Bottom, while
                // the value is always stored and the document marked dirty.
                if (Edge == Edge.Top || Edge == Edge.Bottom)
                {
                    Height = value;
                }

                m_PanelHeight = value;
                MziGui.Dirty = true;
            }
        }

        public override string ToString()
        {
            // The display text comes from Locale, not from Text or Id.
            return Locale.GetString("מאמר נשלף");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_ContentPanel != null)
                {
                    // The handlers are unhooked before the content panel is disposed, so
                    // HandleControlAdded and HandleControlRemoved no longer run on a panel being
                    // torn down.
                    m_ContentPanel.ControlAdded -= HandleControlAdded;
                    m_ContentPanel.ControlRemoved -= HandleControlRemoved;
                    m_ContentPanel.Dispose();
                }
                m_ContentPanel = null;
                if (m_Parent != null)
                {
                    // Attach added this panel to m_Parent, so it is removed from that collection
                    // here.
                    m_Parent.Controls.Remove(this);
                }
                m_Parent = null;
            }
            base.Dispose(disposing);
        }
        
        [Saveable]
        [SaveAsElement]
        public MziArticle AceArticle
        {
            get
            {
                // After Dispose the content panel is null, so the article reads as null.
                if ( m_ContentPanel == null)
                {
                    return null;
                }
                return m_ContentPanel.Control as MziArticle;
            }
            set
            {
                if (AceArticle == value)
                {
                    return;
                }
                
                // InternalAddArticle is called even for null, before the null check, so the
                // content panel sees a cleared article too.
                m_ContentPanel.InternalAddArticle(value);

                if (value == null)
                {
                    return;
                }
               
                value.Dock = DockStyle.Fill;
                Text = value.Text;
                value.ShowPin = true;
                // Adding the article raises ControlAdded, which runs HandleControlAdded and hooks
                // the caption updates.
                m_ContentPanel.Controls.Add(value);
            }
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // The content panel fills the client area minus the grip strip along the docking
            // direction, and the new size is stored back as the remembered size.
            switch (m_Edge)
            {
                case Edge.Top:
                    m_ContentPanel.Height = ClientRectangle.Height - m_GripPanel.Height;
                    // For Top, the remembered height is written only while the panel is visible.
                    if (Visible)
                    {
                        PanelHeight = Height;
                    }
                    break;
                case Edge.Bottom:
                    m_ContentPanel.Height = ClientRectangle.Height - m_GripPanel.Height;
                    PanelHeight = Height;
                    break;
                case Edge.Left:
                    m_ContentPanel.Width = ClientRectangle.Width - m_GripPanel.Width;
                    PanelWidth = Width;
                    break;
                case Edge.Right:
                    m_ContentPanel.Width = ClientRectangle.Width - m_GripPanel.Width;
                    PanelWidth = Width;
                    break;
            }
        }       

        public Edge Edge
        {
            get { return m_Edge; }
            set 
            {
                m_Edge = value;

                // Width and height start from the remembered sizes. A zero size with a parent
                // becomes one third of the parent, for example 900 / 3 = 300. Without a parent,
                // zero stays zero.
                var width = m_PanelWidth; 
                // If width is 0, this is the first time the panel was shown.
                if (width == 0 && Parent != null)
                {
                    width = Parent.Width / 3;
                }

                var height = m_PanelHeight;
                if (height == 0 && Parent != null)
                {
                    height = Parent.Height / 3; 
                }

                // The grip is docked on the side that faces the parent's interior, and the content
                // panel on the outer side. The content size is worked out from the current client
                // area before Width or Height changes, and the resize that follows runs OnResize,
                // which corrects it.
                switch (m_Edge)
                {
                    case Edge.Top:
                        Dock = DockStyle.Top;
                        m_GripPanel.Dock = DockStyle.Bottom;
                        m_ContentPanel.Dock = DockStyle.Top;
                        m_ContentPanel.Height = ClientRectangle.Height - m_GripPanel.Height;
                        Height = height;
                        m_PanelHeight = height;
                        break;
                    case Edge.Bottom:
                        Dock = DockStyle.Bottom;
                        m_GripPanel.Dock = DockStyle.Top;
                        m_ContentPanel.Dock = DockStyle.Bottom;
                        m_ContentPanel.Height = ClientRectangle.Height - m_GripPanel.Height;
                        Height = height;
                        m_PanelHeight = height;
                        break;
                    case Edge.Left:
                        Dock = DockStyle.Left;
                        m_GripPanel.Dock = DockStyle.Right;
                        m_ContentPanel.Dock = DockStyle.Left;
                        m_ContentPanel.Width = ClientRectangle.Width - m_GripPanel.Width;
                        Width = width;
                        m_PanelWidth = width;
                        break;
                    case Edge.Right:
                        Dock = DockStyle.Right;
                        m_GripPanel.Dock = DockStyle.Left;
                        m_ContentPanel.Dock = DockStyle.Right;
                        m_ContentPanel.Width = ClientRectangle.Width - m_GripPanel.Width;
                        Width = width;
                        m_PanelWidth = width;
                        break;
                }

                // The grip is re-initialised after every edge change, so it can match the new
                // orientation.
                m_GripPanel.Init();
            }
        }

        bool Horizontal
        {
            get
            {
                // True when the panel moves vertically and its size is its height.
                return (Edge == Edge.Bottom || Edge == Edge.Top);
            }
        }

        public event EventHandler AfterShow;

        public void Show(bool direct)
        {
            // A hidden panel without a parent cannot be placed, and a visible one is already
            // shown.
            if (Visible || Parent == null)
            {
                return;
            }

            // Any status other than Closed, such as Opening while the animation runs, blocks a
            // second Show.
            if (Status != DrawnPanelStatus.Closed)
            {
                return;
            }

            Status = DrawnPanelStatus.Opening;

            var article = m_ContentPanel.Controls.Count > 0 ? m_ContentPanel.Controls[0] as MziArticle : null;
            if (article != null)
            {
                article.SetActiveStatus(true);
            }           

            // Before it is made visible, the panel is placed just outside the parent on its edge:
            // for Left, Left = -Width puts its right border at x = 0.
            switch (m_Edge)
            {
                case Edge.Top:
                    Width = Parent.Width;
                    Top = -Height;
                    Left = 0;
                    break;
                case Edge.Bottom:
                    Width = Parent.Width;
                    Top = Parent.Height;
                    Left = 0;
                    break;
                case Edge.Left:
                    Height = Parent.Height;
                    Top = 0;
                    Left = -Width;
                    break;
                case Edge.Right:
                    Height = Parent.Height;
                    Top = 0;
                    Left = Parent.Width;
                    break;
            }
            // Docking is switched off so the Top and Left values set by hand take effect; OnOpened
            // docks the panel again.
            Dock = DockStyle.None;
            try
            {
                Visible = true;
            }
            catch (System.ObjectDisposedException)
            {
                // If panel is disposed, the next command asserts. This can means that DrawnPanelCollection
                // removed this panel but did not update the visible flag itself. 
                // To prevent this crash, wrap this command.
            }

            // With animation turned off, the panel opens at once and stays at its off-screen
            // position until OnOpened re-docks it.
            if (!MziGui.Application.Options.AnimateDrawnPanelOpening)
            {
                OnOpened(direct);
                return;
            }

            int increment;            
            if (Horizontal)
            {
                // Integer division by m_NumberOfSteps, for example Width 300 / 5 = 60 pixels per
                // tick; with Width 302 it is still 60.
                increment = Height / m_NumberOfSteps;
            }
            else
            {
                increment = Width / m_NumberOfSteps;
            }

            var t = new Timer();
            t.Interval = 10;
            // count starts at 4 and is decreased before the check, so ticks move the panel at
            // count 3, 2, 1 and 0 (four moves) and the fifth tick finishes. With Width 300 the
            // panel goes from Left -300 to -60, and then OnOpened re-docks it into place.
            int count = m_NumberOfSteps - 1;
            t.Tick += delegate
            {                              
                count--;
                if (count < 0)
                {
                    // The timer is disposed before OnOpened so no further tick can move the panel.
                    t.Dispose();
                    OnOpened(direct);
                    return;
                }

                switch (m_Edge)
                {
                    case Edge.Top:
                        Top += increment;                       
                        break;
                    case Edge.Bottom:
                        Top -= increment;
                        break;
                    case Edge.Left:
                        Left += increment;
                        break;
                    case Edge.Right:
                        Left -= increment;
                        break;
                }               
            };
            t.Start();
        }

        protected void OnOpened(bool direct)
        {
            // Assigning Edge to itself runs the layout again and restores the docking that Show
            // turned off.
            Edge = Edge;
            Status = DrawnPanelStatus.Open;
            
            if (AfterShow != null)
            {
                AfterShow(this, EventArgs.Empty);
            }

            BringToFront();

            // The direct flag from Show is passed on unchanged to the application-wide event.
            MziGui.OnAceApplicationEvent(AceApplicationEventType.DrawnPanelOpened, this, direct);           
        }

        private bool WasDownOnMe
        {
            get { return m_WasDownOnMe; }
            set 
            {
                if (m_WasDownOnMe == value)
                {
                    return;
                }
                m_WasDownOnMe = value;
            }
        }

        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("סגור אוטומטית")]
        [DefaultValue(true)]
        public bool AutoHide
        {
            get { return m_AutoHide; }
            set 
            {
                if (m_AutoHide == value)
                {
                    return;
                }

                m_AutoHide = value;
                // The grip is enabled only while auto-hide is on.
                m_GripPanel.Enabled = value;
                
                if (AceArticle != null)
                {
                    AceArticle.SetAutoHide(value);
                }

                // The mesh that holds the article is re-docked: with auto-hide on it fills the
                // space; with it off, the root panel is docked opposite the drawn panel's edge.
                var mesh = MziMesh.GetMesh(AceArticle);
                if (mesh != null)
                {
                    if (value == true)
                    {
                        mesh.RedockRootPanel(DockStyle.Fill, 0);
                    }
                    else
                    {
                        int splitterPos;
                        switch (Edge)
                        {
                            case Solvelin.Ace.UI.Edge.Left:
                                // The splitter position is the mesh size minus the panel size: for
                                // example a 1000-wide mesh with a 300-wide panel on the Left gives
                                // 700, with the root panel docked Right.
                                splitterPos = mesh.ClientSize.Width - Width;
                                mesh.RedockRootPanel(DockStyle.Right, splitterPos);
                                break;
                            case Solvelin.Ace.UI.Edge.Right:
                                splitterPos = mesh.ClientSize.Width - Width;
                                mesh.RedockRootPanel(DockStyle.Left, splitterPos);
                                break;
                            case Solvelin.Ace.UI.Edge.Top:
                                splitterPos = mesh.ClientSize.Height - Height;
                                mesh.RedockRootPanel(DockStyle.Bottom, splitterPos);
                                break;
                            case Solvelin.Ace.UI.Edge.Bottom:
                                splitterPos = mesh.ClientSize.Height - Height;
                                mesh.RedockRootPanel(DockStyle.Top, splitterPos);
                                break;
                            default:
                                break;
                        }
                    }
                }

                MziGui.Dirty = true;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, EventArgs.Empty);
            }
        }

        public string Caption
        {
            get
            {
                // Returns a fixed literal, and assigning it has no effect.
                return "פאנל נשלף";
            }
            set
            {
            }
        }

        public event EventHandler AfterHide;

        public void Hide()
        {
            if (!Visible || Parent == null )
            {
                return;
            }

            // AutoHide is forced on before the status check, so a visible panel that is not yet
            // Open still has its mesh re-docked and PropertyChanged raised, even though it is not
            // hidden.
            AutoHide = true;

            if (Status != DrawnPanelStatus.Open)
            {
                return;
            }

            // The panel is hidden first, then the article is marked inactive, then the status
            // becomes Closed, and only then is AfterHide raised.
            Visible = false;
            if (m_ContentPanel.Controls.Count > 0)
            {
                var article = m_ContentPanel.Controls[0] as MziArticle;
                if (article != null)
                {
                    article.SetActiveStatus(false);
                }
            }
            Status = DrawnPanelStatus.Closed;

            if (AfterHide != null)
            {
                AfterHide(this, EventArgs.Empty);
            }
        }

        public static DrawnPanel GetDrawnPanel(Control c)
        {
            // Returns the DrawnPanel that contains c, as found by Util.Window.GetParent.
            return Util.Window.GetParent<DrawnPanel>(c);
        }
        public string Id
        {
            get {
                // A null or empty Id is built once from the full type name and the hash code and
                // then kept; a value loaded from XML through the setter is kept as it is.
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

        public List<ICommand> GetCurrentCommands(object caller)
        {
            // Offers no commands; callers receive null rather than an empty list.
            return null;
        }

        public bool DoSave
        {
            // Always saved.
            get { return true; }
        }

        public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            var helper = new SaveableHelper(this);
            // Id is added to the whitelist so it is written along with the Saveable properties.
            helper.WhiteList.Add("Id");

            // Serializing is raised before the helper reads the properties, so handlers can update
            // state before it is captured.
            if (Serializing != null)
            {
                Serializing(this, EventArgs.Empty);
            }
            return helper.GetXmlElement(doc);
        }

        /// <summary>
        /// Use GetXmlElement(XmlDocument doc, SaveableOption saveableOption) instead
        /// </summary>
        public XmlElement GetXmlElement(XmlDocument doc)
        {
            // Uses SaveableOption.Default.
            return GetXmlElement(doc, SaveableOption.Default);
        }

        public event EventHandler Serializing;
        
        public void LoadFromElement(XmlElement xmlElement)
        {
            var helper = new SaveableHelper(this);
            // Restores the properties through the same helper that writes them in GetXmlElement.
            helper.LoadProperties(xmlElement);            
        }

        public object Clone()
        {
            // The copy is made by MziObject.DeepCopy.
            return MziObject.DeepCopy(this);
        }
    }
}
