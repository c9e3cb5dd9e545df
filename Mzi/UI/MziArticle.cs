using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The content of a splitter panel: a title bar over the panel of the selected control view,
    /// with a tab for each view when there are several. The title bar's buttons close, maximize,
    /// dock or undock the article, show the tools, pin a drawn panel and move back and forward in
    /// the view's history; dragging the title drags the article to another panel.
    /// </summary>
    [AceObjectImage("Solvelin.Ace.UI.Resources.article.png;Mzi"), SaveAsElement]
    [ToolboxItem(false), DisplayName("כתבה")]
    public class MziArticle : UserControl, IMziObject, ISaveable, ICloneable, IMziGuiObject
    {
        private static NewControlsControl m_NewControlsControl;

        private readonly ArticleTitle m_Title = new ArticleTitle();
        private readonly Panel m_Content = new Panel();
        private readonly StdTabControl m_Tabs = new StdTabControl();
        private readonly MziControlViewCollection m_ControlViewCollection = new MziControlViewCollection();
        private readonly DragSourceHelper m_DragHelper;
        private string m_Id;
        private bool m_ShowTabs = true;
        private bool m_IsMaximized;
        private bool m_Active;
        private Rectangle m_JumpoutRectangle = Rectangle.Empty;
        private bool m_SyncingTabs;

        public MziArticle()
        {
            // An article fills the splitter panel or frame window that holds it.
            Dock = DockStyle.Fill;
            m_Content.Dock = DockStyle.Fill;
            m_Title.Dock = DockStyle.Top;
            m_Tabs.Dock = DockStyle.Bottom;
            m_Tabs.Height = 22;
            m_Tabs.TabOrientation = Infragistics.Win.UltraWinTabs.TabOrientation.BottomLeft;
            m_Tabs.Visible = false;
            Controls.Add(m_Content);
            Controls.Add(m_Tabs);
            Controls.Add(m_Title);

            m_Title.CloseButtonClick += delegate { Close(); };
            m_Title.MaximizeButtonClick += delegate { ToggleMaximize(); };
            m_Title.TitleDoubleClick += delegate { if (m_Title.ShowMaximizeButton && m_Title.MaximizeButtonEnabled) ToggleMaximize(); };
            m_Title.DockButtonClick += delegate { ToggleDock(); };
            m_Title.ToolButtonClick += HandleToolButtonClick;
            m_Title.PinButtonClick += HandlePinButtonClick;
            m_Title.BackButtonClick += delegate { if (CurrentControlView != null) CurrentControlView.GoBack(); };
            m_Title.ForwardButtonClick += delegate { if (CurrentControlView != null) CurrentControlView.GoForward(); };
            m_Title.CaptionLinkClicked += HandleCaptionLinkClicked;
            m_Title.MouseDown += HandleTitleMouseDown;
            m_DragHelper = new DragSourceHelper(m_Title);
            m_DragHelper.BeforeStartDrag += HandleTitleBeforeStartDrag;

            m_Tabs.SelectedTabChanged += HandleTabsSelectedTabChanged;
            m_ControlViewCollection.AfterInsert += HandleViewInsert;
            m_ControlViewCollection.AfterRemove += HandleViewRemove;
            m_ControlViewCollection.SelectedIndexChanged += HandleSelectedIndexChanged;
        }

        #region Static helpers

        /// <summary>
        /// The article holding the control: the control itself or its nearest parent article.
        /// </summary>
        public static MziArticle GetArticle(Control c)
        {
            if (c == null)
                return null;
            MziArticle a = c as MziArticle;
            return a ?? c.GetParent<MziArticle>();
        }

        /// <summary>
        /// The one placeholder control that offers the new controls in an empty article.
        /// </summary>
        public static NewControlsControl NewControlsControl
        {
            get
            {
                if (m_NewControlsControl == null || m_NewControlsControl.IsDisposed)
                    m_NewControlsControl = new NewControlsControl();
                return m_NewControlsControl;
            }
        }

        #endregion

        #region Views

        [Saveable]
        public MziControlViewCollection ControlViewCollection
        {
            get { return m_ControlViewCollection; }
        }

        public MziControlView CurrentControlView
        {
            get { return m_ControlViewCollection.SelectedView; }
        }

        public MziSplitterPanel MziSplitterPanel
        {
            get { return Parent as MziSplitterPanel; }
        }

        public ArticleTitle ArticleTitle
        {
            get { return m_Title; }
        }

        public bool ShowTitle
        {
            get { return m_Title.Visible; }
            set { m_Title.Visible = value; }
        }

        /// <summary>
        /// The title's busy animation (the ok animation when UseOkBusyIndicator is set).
        /// </summary>
        public bool BusyIndicator
        {
            get { return m_Title.BusyIndicator; }
            set { m_Title.BusyIndicator = value; }
        }

        public bool UseOkBusyIndicator
        {
            get { return m_Title.UseOkBusyIndicator; }
            set { m_Title.UseOkBusyIndicator = value; }
        }

        /// <summary>
        /// The control of the selected view, or null.
        /// </summary>
        public IMziControl GetSelectedControl()
        {
            MziControlView view = CurrentControlView;
            return view == null ? null : view.MziControl;
        }

        /// <summary>
        /// The control of the first view holding one of the type, with its index; null and -1 when
        /// none does.
        /// </summary>
        public IMziControl GetMziControl(Type type, out int index)
        {
            for (index = 0; index < m_ControlViewCollection.Count; index++)
            {
                IMziControl c = m_ControlViewCollection[index].MziControl;
                if (c != null && type.IsInstanceOfType(c))
                    return c;
            }
            index = -1;
            return null;
        }

        /// <summary>
        /// A new view of the control, at the index (-1: at the end), selected.
        /// </summary>
        public void AddMziControl(IMziControl control, int index)
        {
            InternalAddMziControl(control, index, true);
        }

        /// <summary>
        /// A new view of the control, at the index (-1: at the end); select false keeps the view
        /// shown now (an article that has none shows the new one).
        /// </summary>
        public void InternalAddMziControl(IMziControl control, int index, bool select)
        {
            if (control == null)
                throw new AceNullParameterException("control");
            MziControlView view = new MziControlView();
            view.MziControl = control;
            InternalAddMziControlView(view, index, select);
        }

        internal void InternalAddMziControlView(MziControlView view, int index)
        {
            InternalAddMziControlView(view, index, true);
        }

        internal void InternalAddMziControlView(MziControlView view, int index, bool select)
        {
            if (view == null)
                return;
            if (index < 0 || index > m_ControlViewCollection.Count)
                index = m_ControlViewCollection.Count;
            MziControlView shown = CurrentControlView;
            m_ControlViewCollection.Insert(index, view);
            m_ControlViewCollection.SelectedIndex = (select || shown == null) ? index : m_ControlViewCollection.IndexOf(shown);
            AttachMziControlView(view);
            MziGui.OnAceApplicationEvent(AceApplicationEventType.ControlAddedToArticle, view.MziControl, this);
        }

        /// <summary>
        /// Moves every view of the other article into this one.
        /// </summary>
        public void AddArticle(MziArticle article)
        {
            if (article == null || article == this)
                return;
            foreach (MziControlView view in new List<MziControlView>(article.ControlViewCollection))
            {
                MziControlPanel panel = view.MziControlPanel;
                if (panel != null)
                    panel.CanDispose = false;
                article.ControlViewCollection.Remove(view);
                InternalAddMziControlView(view, -1);
                if (panel != null)
                    panel.CanDispose = true;
            }
        }

        /// <summary>
        /// Shows the view's panel when the view is the selected one, and brings the title up to
        /// date.
        /// </summary>
        public void AttachMziControlView(MziControlView view)
        {
            if (view == null || view != CurrentControlView)
                return;
            MziControlPanel panel = view.MziControlPanel;
            if (panel != null && panel.Parent != m_Content)
            {
                m_Content.Controls.Clear();
                panel.Dock = DockStyle.Fill;
                m_Content.Controls.Add(panel);
            }
            IMziControl control = view.MziControl;
            m_Title.SetExtraControls(control == null ? null : control.GetControlButtons());
            m_Title.ToolsVisible = view.ToolsVisible;
            m_Title.ToolButtonVisible = control != null && control.AllowDefaultToolbar;
            if (control != null)
                control.ActiveStatus = m_Active || control.AlwaysActive;
            RefreshText();
            RefreshNavigationButtons();
        }

        void HandleViewInsert(object sender, CollectionEventArgs<MziControlView> e)
        {
            e.Item.PropertyChanged += HandleViewPropertyChanged;
            e.Item.CaptionChanged += HandleViewPropertyChanged;
            RebuildTabs();
        }

        /// <summary>
        /// A removed view leaves the content; its panel is disposed (and the view released) unless
        /// the panel is moving elsewhere. An article left without views leaves its panel.
        /// </summary>
        void HandleViewRemove(object sender, CollectionEventArgs<MziControlView> e)
        {
            MziControlView view = e.Item;
            view.PropertyChanged -= HandleViewPropertyChanged;
            view.CaptionChanged -= HandleViewPropertyChanged;
            MziControlPanel panel = view.MziControlPanel;
            if (panel != null && panel.Parent == m_Content)
                m_Content.Controls.Remove(panel);
            if (panel == null || panel.CanDispose)
            {
                if (view.MziControl != null)
                {
                    view.MziControl.ActiveStatus = false;
                    MziGui.OnAceApplicationEvent(AceApplicationEventType.ControlRemovedFromArticle, view.MziControl, this);
                }
                view.HandleRemoved();
            }
            RebuildTabs();
            if (m_ControlViewCollection.Count == 0)
            {
                MziSplitterPanel sp = MziSplitterPanel;
                if (sp != null)
                    sp.InternalClearAll();
                return;
            }
            if (m_ControlViewCollection.SelectedIndex >= m_ControlViewCollection.Count)
                m_ControlViewCollection.SelectedIndex = m_ControlViewCollection.Count - 1;
            AttachMziControlView(CurrentControlView);
        }

        void HandleSelectedIndexChanged(object sender, EventArgs e)
        {
            foreach (MziControlView v in m_ControlViewCollection)
            {
                if (v != CurrentControlView && v.MziControl != null && !v.MziControl.AlwaysActive)
                    v.MziControl.ActiveStatus = false;
            }
            AttachMziControlView(CurrentControlView);
            SyncTabsSelection();
            MziGui.Dirty = true;
        }

        void HandleViewPropertyChanged(object sender, EventArgs e)
        {
            RebuildTabs();
            if (sender == CurrentControlView)
                RefreshText();
        }

        #endregion

        #region Tabs

        /// <summary>
        /// Shows the tabs when there is more than one view and ShowTabs is set.
        /// </summary>
        public bool ShowTabs
        {
            get { return m_ShowTabs; }
            set
            {
                m_ShowTabs = value;
                RebuildTabs();
            }
        }

        private void RebuildTabs()
        {
            m_SyncingTabs = true;
            try
            {
                m_Tabs.Tabs.Clear();
                foreach (MziControlView v in m_ControlViewCollection)
                    m_Tabs.Tabs.Add(v.Id, MLRenderer.GetInnerText(ViewCaption(v)));
                m_Tabs.Visible = m_ShowTabs && m_ControlViewCollection.Count > 1;
            }
            finally
            {
                m_SyncingTabs = false;
            }
            SyncTabsSelection();
        }

        private void SyncTabsSelection()
        {
            m_SyncingTabs = true;
            try
            {
                int i = m_ControlViewCollection.IndexOf(CurrentControlView);
                m_Tabs.SelectedTab = i >= 0 && i < m_Tabs.Tabs.Count ? m_Tabs.Tabs[i] : null;
            }
            finally
            {
                m_SyncingTabs = false;
            }
        }

        void HandleTabsSelectedTabChanged(object sender, Infragistics.Win.UltraWinTabControl.SelectedTabChangedEventArgs e)
        {
            if (m_SyncingTabs || e.Tab == null)
                return;
            m_ControlViewCollection.SelectedIndex = e.Tab.Index;
        }

        private static string ViewCaption(MziControlView v)
        {
            if (!string.IsNullOrEmpty(v.Caption))
                return v.Caption;
            IMziControl c = v.MziControl;
            if (c == null)
                return string.Empty;
            return !string.IsNullOrEmpty(c.UserCaption) ? c.UserCaption : c.Caption;
        }

        #endregion

        #region Title

        /// <summary>
        /// The title and Text follow the caption of the selected view: the title with its links'
        /// markup, Text (a window's title, a page's tab) without it.
        /// </summary>
        public void RefreshText()
        {
            MziControlView view = CurrentControlView;
            string text = view == null ? string.Empty : ViewCaption(view);
            m_Title.Text = text;
            if (view != null && view.MziControl != null)
                m_Title.Icon = MziControlHelper.GetMziControlImage(view.MziControl);
            if (Text != m_Title.Caption)
                Text = m_Title.Caption;
        }

        public void RefreshNavigationButtons()
        {
            MziControlView view = CurrentControlView;
            bool back = view != null && view.CanGoBack;
            bool forward = view != null && view.CanGoForward;
            m_Title.SetNavigationControls(back || forward || (view != null && view.SupportNavigation));
            m_Title.BackButtonEnabled = back;
            m_Title.ForwardButtonEnabled = forward;
        }

        /// <summary>
        /// In a window of its own the article leaves closing, maximizing and docking to the window.
        /// </summary>
        internal void SetJumpoutMode()
        {
            m_Title.SetJumpoutMode();
        }

        public void SetToolsButton(bool toolsVisible)
        {
            m_Title.ToolsVisible = toolsVisible;
        }

        public bool ShowPin
        {
            get { return m_Title.ShowPin; }
            set { m_Title.ShowPin = value; }
        }

        public bool ShowMaximizeButton
        {
            get { return m_Title.ShowMaximizeButton; }
            set { m_Title.ShowMaximizeButton = value; }
        }

        public bool ShowDockButton
        {
            get { return m_Title.ShowDockButton; }
            set { m_Title.ShowDockButton = value; }
        }

        public void EnableMaximizeButton(bool enable)
        {
            m_Title.MaximizeButtonEnabled = enable;
        }

        public void SetAutoHide(bool autoHide)
        {
            m_Title.AutoHide = autoHide;
        }

        /// <summary>
        /// Docked in a splitter panel of the mesh, or floating in a frame window; the dock button
        /// is enabled when the mesh has a panel to dock into.
        /// </summary>
        public void SetDockStatus(bool docked, IMziControl control)
        {
            m_Title.Docked = docked;
            MziMesh mesh = MziMesh.GetMesh(this);
            m_Title.DockButtonEnabled = mesh == null || mesh.AllowDockArticle(this);
        }

        /// <summary>
        /// maximized: a control of the article is maximized; isMaximizedArticle: this article shows
        /// it.
        /// </summary>
        public void SetMaximizeStatus(bool maximized, bool isMaximizedArticle)
        {
            m_IsMaximized = maximized && isMaximizedArticle;
            m_Title.Maximized = m_IsMaximized;
        }

        void HandleToolButtonClick(object sender, EventArgs e)
        {
            MziControlView view = CurrentControlView;
            if (view != null)
                view.ToolsVisible = m_Title.ToolsVisible;
        }

        void HandlePinButtonClick(object sender, EventArgs e)
        {
            DrawnPanel dp = this.GetParent<DrawnPanel>();
            if (dp != null)
                dp.AutoHide = m_Title.AutoHide;
        }

        void HandleTitleMouseDown(object sender, MouseEventArgs e)
        {
            OnMouseDown(MouseLocation.Translate(m_Title, this, e));
            MziSplitterPanel sp = MziSplitterPanel;
            MziMesh mesh = MziMesh.GetMesh(this);
            if (sp != null && mesh != null)
                mesh.ActivePanel = sp;
        }

        /// <summary>
        /// A click on a caption link goes to the selected control.
        /// </summary>
        void HandleCaptionLinkClicked(object sender, TitleBarCaptionEventArgs e)
        {
            IMziControl c = CurrentControlView == null ? null : CurrentControlView.MziControl;
            if (c == null)
                return;
            c.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.TitleBarCaptionLinkClicked, e));
            c.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.TitleBarLeftClick, e));
        }

        /// <summary>
        /// Dragging from a caption link lets the control give the data; from elsewhere on the title
        /// the article itself is dragged.
        /// </summary>
        void HandleTitleBeforeStartDrag(object sender, DragSourceHelperEventArgs e)
        {
            IMziControl c = CurrentControlView == null ? null : CurrentControlView.MziControl;
            TitleBarCaptionEventArgs link = m_Title.CaptionLinkAt(e.Location);
            if (link != null && c != null)
            {
                link.DragEventArgs = e;
                e.Data = null;
                c.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.TitleBarCaptionStartDrag, link));
                if (e.Data == null)
                    c.NotifyEvent(new AceApplicationEventArgs(AceApplicationEventType.TitleBarLeftDragDrop, link));
                if (e.Data != null)
                    return;
            }
            DataObject data = new DataObject();
            data.SetData(typeof(MziArticle), this);
            e.Data = data;
            e.AllowedEffects = DragDropEffects.Move;
        }

        #endregion

        #region Activation

        public void Activate()
        {
            SetActiveStatus(true);
        }

        /// <summary>
        /// The panel lost the focus to another: only the title shows it; the controls stay live while
        /// the page shows them (SetActiveStatus).
        /// </summary>
        public void Deactivate()
        {
            m_Title.Active = false;
        }

        /// <summary>
        /// The selected control is active while the article is; the others only when they are
        /// always active.
        /// </summary>
        public void SetActiveStatus(bool status)
        {
            m_Active = status;
            m_Title.Active = status;
            foreach (MziControlView v in m_ControlViewCollection)
            {
                IMziControl c = v.MziControl;
                if (c != null)
                    c.ActiveStatus = c.AlwaysActive || (status && v == CurrentControlView);
            }
        }

        #endregion

        #region Maximize, dock and jumpout

        public bool IsMaximized
        {
            get { return m_IsMaximized; }
        }

        public bool MaxFromSplitter { get; set; }

        /// <summary>
        /// Docked when it is not in a floating frame window.
        /// </summary>
        public bool IsDocked
        {
            get { return MziFrameWin.GetAceFrameWin(this) == null; }
        }

        /// <summary>
        /// Where the article floated: the client area of its frame window, kept when it docks.
        /// </summary>
        [Saveable]
        public Rectangle JumpoutRectangle
        {
            get
            {
                MziFrameWin w = MziFrameWin.GetAceFrameWin(this);
                if (w != null)
                    m_JumpoutRectangle = new Rectangle(w.Location, w.ClientSize);
                return m_JumpoutRectangle;
            }
            set { m_JumpoutRectangle = value; }
        }

        private void ToggleMaximize()
        {
            IMziControl c = CurrentControlView == null ? null : CurrentControlView.MziControl;
            if (c == null)
                return;
            if (MziGui.IsMaximized(c) || m_IsMaximized)
                MziGui.RestoreMaximizedMziControl();
            else
                MziGui.MaximizeMziControl(c);
        }

        private void ToggleDock()
        {
            MziFrameWin win = MziFrameWin.GetAceFrameWin(this);
            if (win == null)
            {
                MakeJumpout();
                return;
            }
            MziSplitterPanel landing = GetLandingPanel(win);
            if (landing == null)
                return;
            m_JumpoutRectangle = new Rectangle(win.Location, win.ClientSize);
            landing.MoveArticle(win.MziSplitterPanel);
        }

        /// <summary>
        /// The empty panel of the mesh under the middle of the frame window, else the first empty
        /// panel of the mesh; null when the mesh has none.
        /// </summary>
        public MziSplitterPanel GetLandingPanel(MziFrameWin win)
        {
            MziMesh mesh = MziMesh.GetMesh(win);
            if (mesh == null)
                return null;
            Point center = new Point(win.Left + win.Width / 2, win.Top + win.Height / 2);
            MziSplitterPanel under = mesh.MziSplitterPanelAtPoint(center);
            if (under != null && under.Status == MziSplitterPanel.PanelStatus.Empty && !under.IsInFrameWin)
                return under;
            foreach (object o in mesh)
            {
                MziSplitterPanel p = o as MziSplitterPanel;
                if (p != null && !p.IsInFrameWin && p.Status == MziSplitterPanel.PanelStatus.Empty && !(p is MultiSplitter))
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Moves the article out of its splitter panel into a new frame window of the mesh, at its
        /// last floating place.
        /// </summary>
        public void MakeJumpout()
        {
            MziSplitterPanel sp = MziSplitterPanel;
            MziMesh mesh = MziMesh.GetMesh(this);
            if (sp == null || mesh == null || sp.IsInFrameWin)
                return;
            Size size = Size;
            sp.InternalClearAll();
            if (m_JumpoutRectangle.IsEmpty)
            {
                Point at = MziControlHelper.GetFloatingDefaultLocation(mesh, size.Width, size.Height);
                m_JumpoutRectangle = new Rectangle(at, size);
            }
            MziNotebook.OpenFloatingArticle(mesh, this, true);
            SetDockStatus(false, CurrentControlView == null ? null : CurrentControlView.MziControl);
        }

        #endregion

        #region Opening

        /// <summary>
        /// Loads an article saved in a file (an article element, or a template holding one or a
        /// control) found in the folder (or as given); false when the file is missing or holds
        /// neither.
        /// </summary>
        public bool LoadArticleFromFile(string fileName, string directory = null, bool floating = false)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            string path = string.IsNullOrEmpty(directory)
                ? AceFile.Instance.GetFile(null, fileName)
                : AceFile.Instance.GetFile(null, directory, fileName);
            if (path == null)
                return false;
            try
            {
                XmlElement root = XmlFileLoader.Load(path).DocumentElement;
                if (root.Name == typeof(MziObjectTemplate).FullName)
                {
                    XmlElement data = root.SelectSingleNode("Data") as XmlElement;
                    root = data == null ? null : data.FirstChild as XmlElement;
                }
                if (root == null)
                    return false;
                if (root.Name == typeof(MziArticle).FullName)
                    LoadFromElement(root);
                else
                {
                    // a control's template (as AceControlsManager.SaveAsTemplate writes it): the
                    // article shows a new control made from it
                    MziObjectTemplate template = MziObjectTemplate.Load(path);
                    IMziControl control = template == null ? null : template.CreateInstance() as IMziControl;
                    if (control == null)
                        return false;
                    AddMziControl(control, -1);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteInfo("Cannot load an article from {0}. {1}", path, ex.Message);
                return false;
            }
            if (floating)
                MziGui.OnAceApplicationEvent(AceApplicationEventType.FloatingArticleCreated, this);
            return m_ControlViewCollection.Count > 0;
        }

        /// <summary>
        /// Loads the article of a template of the user's Templates folder.
        /// </summary>
        public bool LoadArticleTemplate(string templateName, bool floating = false)
        {
            if (string.IsNullOrEmpty(templateName))
                return false;
            string path = AceFile.Instance.FindFile(null, templateName, "Templates");
            if (path == null)
                return false;
            return LoadArticleFromFile(path, null, floating);
        }

        /// <summary>
        /// What an open command gives the article's control: its caption, the tab caption, and the
        /// data, which the control takes as if dropped on it.
        /// </summary>
        public void SetOpenCommandProperties(string userCaption, string tabCaption, IDataObject data)
        {
            MziControlView view = CurrentControlView;
            if (view == null)
                return;
            IMziControl c = view.MziControl;
            if (!string.IsNullOrEmpty(userCaption) && c != null)
                c.UserCaption = userCaption;
            if (!string.IsNullOrEmpty(tabCaption))
                view.Caption = tabCaption;
            if (data != null && c != null)
            {
                MethodInfo mi = c.GetType().GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi != null)
                    mi.Invoke(c, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None) });
            }
            RefreshText();
        }

        /// <summary>
        /// Takes the article out of its panel and releases its views.
        /// </summary>
        public void Close()
        {
            MziSplitterPanel sp = MziSplitterPanel;
            foreach (MziControlView v in new List<MziControlView>(m_ControlViewCollection))
                m_ControlViewCollection.Remove(v);
            if (sp != null && sp.Control == this)
                sp.InternalClearAll();
            if (!IsDisposed)
                Dispose();
        }

        #endregion

        #region IMziObject

        public string Id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id))
                    m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());
                return m_Id;
            }
            protected internal set { m_Id = value; }
        }

        public string Caption
        {
            get { return Text; }
            set { }
        }

        public event EventHandler PropertyChanged;

        protected virtual void OnPropertyChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, EventArgs.Empty);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            OnPropertyChanged();
        }

        public List<ICommand> GetCurrentCommands(object caller)
        {
            return new List<ICommand>();
        }

        public bool DoSave
        {
            get { return true; }
        }

        public event EventHandler Serializing;

        public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            SaveableHelper sh = new SaveableHelper(this);
            sh.WhiteList.Add("Id");
            if (Serializing != null)
                Serializing(this, EventArgs.Empty);
            return sh.GetXmlElement(doc);
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            return GetXmlElement(doc, SaveableOption.Default);
        }

        public void LoadFromElement(XmlElement xmlElement)
        {
            if (xmlElement == null)
                throw new AceNullParameterException("xmlElement");
            new SaveableHelper(this).LoadProperties(xmlElement);
            if (m_ControlViewCollection.Count > 0)
                AttachMziControlView(CurrentControlView);
        }

        /// <summary>
        /// A new article with a clone of each view.
        /// </summary>
        public MziArticle Clone()
        {
            MziArticle a = new MziArticle();
            a.m_ShowTabs = m_ShowTabs;
            a.m_JumpoutRectangle = JumpoutRectangle;
            foreach (MziControlView v in m_ControlViewCollection)
                a.InternalAddMziControlView(v.Clone(), -1);
            a.ControlViewCollection.SelectedIndex = m_ControlViewCollection.SelectedIndex;
            return a;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion

        public override string ToString()
        {
            return string.IsNullOrEmpty(Text) ? Locale.GetString("כתבה") : Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_DragHelper.Dispose();
            base.Dispose(disposing);
        }
    }
}
