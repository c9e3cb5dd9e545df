/*
 * Presents one control inside a panel and keeps that pair in step with the rest of the
 * application. Setting MziControl takes the view off the old control's entry in the controls
 * manager, rebuilds the panel through InternalSetMziControl, adds the view to the new control's
 * entry and refreshes the hosting article. Toolbar layouts read from saved XML are held in
 * m_ToolBarsFromLayout while loading, and AdjustToolbars applies them once. Back and forward
 * either call into a control that carries InnerLinksAttribute, through reflection, or swap in
 * panels from ControlHistory. Links open either in this view or in an extra panel of the mesh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Solvelin.Ace.Util;
using AceLogger = Lanralin.AceLogger;
using Logger = Lanralin.Logger;
using Misc = FensaVio.Misc;
using AceException = Lanralin.AceException;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A class that holds a specific view of a MziControl
    /// </summary>
    [AceView("MziControl")]
    public class MziControlView : MziObject
    {
        #region Private vars
        private MziControlPanel m_MziControlPanel;
        /// <summary>
        /// Panels visited by this view; GoBack and GoForward put whichever panel it returns into
        /// the parent, and HandleRemoved empties it.
        /// </summary>
        private ControlHistory m_ControlHistory = new ControlHistory();
        /// <summary>
        /// Toolbar layout read from XML and not yet applied. AdjustToolbars consumes it and sets it
        /// back to null, and saving and cloning use it in preference to the live toolbars.
        /// </summary>
        private AceToolBarCollection m_ToolBarsFromLayout;
        private IMziControl m_MziControl;
        private string m_Caption;
        /// <summary>
        /// Set by DispatchTo and cleared by StopDispatch or HandleRemoved; Dispatched reports
        /// whether it is set.
        /// </summary>
        private MouseEventsDispatcher m_Dispatcher;
        private int m_AddedToPageCount = 0;
        #endregion

        #region Constructors

        public MziControlView()
        {
            // The inherited loading flag stays raised between these two events, so the
            // ToolBarCollection setter stores incoming layouts instead of dropping them.
            Loading += delegate { m_IsLoading = true; };
            Loaded += delegate { m_IsLoading = false; };
        }

        #endregion

        #region Mzi Tool Bars

        internal AceToolBarCollection ToolBarsFromLayout
        {
            get { return m_ToolBarsFromLayout; }
        }

        /// <summary>
        /// Reads the live toolbars of the current panel, or null when there is no panel.
        /// </summary>
        [AceObject]
        public AceToolBarCollection ToolBarCollection
        {
            get
            {
                if (m_MziControlPanel == null) return null;
                return m_MziControlPanel.ToolBarCollection;
            }
            // The incoming list is kept only while loading. At other times the value is dropped,
            // and AdjustToolbars reapplies whatever layout is still pending.
            internal set
            {
                /// this is called from the layout saving/reader
                if (m_IsLoading) m_ToolBarsFromLayout = value;
                // With no panel yet, a stored list stays pending until a later AdjustToolbars
                // call.
                if (m_MziControlPanel == null) return;
                AdjustToolbars();
            }
        }

        /// <summary>
        /// Moves the panel's toolbars to match the pending layout. Every edge panel is emptied and
        /// the saved toolbars are sorted. Each saved toolbar found by name in the live collection
        /// then gets its visibility, bounds and location, and is put on the panel of its saved edge
        /// if it is visible. Live toolbars that are absent from the layout, or hidden, end up on no
        /// panel. Does nothing without a panel or a pending layout.
        /// </summary>
        public void AdjustToolbars()
        {
            if (m_MziControlPanel == null) return;
            if (m_ToolBarsFromLayout == null) return;
            /// Clean the panels before changing the toolbars location
            foreach (Edge edge in Enum.GetValues(typeof(Edge)))
            {
                ToolStripPanel p = AceToolBar.InternalPanelFromEdge(MziControlPanel, edge);
                if (p != null) p.Controls.Clear();
            }
            m_ToolBarsFromLayout.Sort();
            foreach (AceToolBar toolBar in m_ToolBarsFromLayout)
            {
                // Saved toolbars with no live toolbar of the same name are skipped.
                AceToolBar intoToolBar = ToolBarCollection[toolBar.Name];
                if (intoToolBar == null)
                {
                    continue;
                }
                intoToolBar.ToolBarVisible = toolBar.ToolBarVisible;
                ToolStripPanel destPanel = AceToolBar.InternalPanelFromEdge(MziControlPanel, toolBar.Edge);
                if (destPanel == null) continue;
                intoToolBar.SetBounds(toolBar.ToolBarLocation.X, toolBar.ToolBarLocation.Y,
                                      toolBar.PreferredSize.Width,
                                      toolBar.PreferredSize.Height);
                intoToolBar.LayoutLocation = toolBar.ToolBarLocation;
                if (intoToolBar.ToolBarVisible)
                {
                    destPanel.Controls.Add(intoToolBar);
                }
            }
            // Clearing the pending list makes a layout apply once; later calls return at the
            // second check until a new layout is stored.
            m_ToolBarsFromLayout = null;
        }

        #endregion

        #region MziControl

        /// <summary>
        /// The object model of this view
        /// </summary>
        [Saveable]
        public IMziControl MziControl
        {
            get { return m_MziControl; }
            // The view leaves the old control's view list before InternalSetMziControl and joins
            // the new one afterward. This keeps it listed only under the control it shows, or
            // under none for the placeholder controls.
            set
            {
                /// Return if we got the same control
                if (m_MziControl == value) return;

                /// Remove ourself first
                if (m_MziControl != null)
                {
                    MziControlData data;
                    if (AceControlsManager.Instance.MziControlDataDictionary.TryGetValue(m_MziControl, out data))
                    {
                        data.Views.Remove(this);
                    }
                }

                InternalSetMziControl(value);
                if (value != null)
                {
                    // Make sure we do not add our self when new control placeholder keeps this
                    if (!(value is MaxPlaceHolderControl) && !(value is NewControlsControl) &&
                        !(value is NewControlsPlaceholderControl))
                    {
                        MziControlData data;
                        // Any other control must already have an entry in the manager's
                        // dictionary. A missing entry throws after the view has already switched
                        // to the new control.
                        if (AceControlsManager.Instance.MziControlDataDictionary.TryGetValue(value, out data))
                        {
                            data.Views.Add(this);
                        }
                        else
                        {
                            /// This is NOT supposed to happen!
                            throw new AceException("Very strange. This is not supposed to happen");
                        }
                    }
                }

                // The application is marked dirty for any change, including clearing to null.
                MziGui.Application.Dirty = true;

                /// Make sure to update navigation buttons
                Control c = m_MziControl as Control;
                // For a null control, or one that is not a WinForms Control, the article is not
                // refreshed.
                if (c == null) return;
                MziArticle article = MziArticle.GetArticle(c);
                if (article == null) return;
                article.RefreshNavigationButtons();
                article.RefreshText();
            }
        }

        [Saveable]
        [GlobalizedDisplayName("כותרת")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(null)]
        public string Caption
        {
            get { return m_Caption; }
            // Assigning the same string does nothing. Otherwise property-change listeners are told
            // before CaptionChanged subscribers.
            set
            {
                if (m_Caption == value) return;
                m_Caption = value;
                OnPropertyChanged();
                if (CaptionChanged != null)
                    CaptionChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler CaptionChanged;
        #endregion

        #region Navigation

        /// <summary>
        /// A control that declares InnerLinksAttribute keeps its own history: its public
        /// parameterless GoBack is called by reflection, and nothing happens if it has none.
        /// Otherwise the previous panel from ControlHistory replaces everything in the current
        /// panel's parent. The fields are then set directly rather than through MziControl, so no
        /// manager registration or dirty flag follows, and the article is reattached and refreshed.
        /// </summary>
        public void GoBack()
        {
            if (!CanGoBack) return;
            if (HasInnerLinks(MziControl))
            {
                MethodInfo info = MziControl.GetType().GetMethod("GoBack");
                if (info != null)
                {
                    info.Invoke(MziControl, Type.EmptyTypes);
                }
                return;
            }

            Control c = MziControlPanel;
            if (c == null)
                return;
            Control parent = c.Parent;
            if (parent == null)
                return;
            MziControlPanel panel = m_ControlHistory.GoBack();
            parent.Controls.Clear();
            parent.Controls.Add(panel);
            m_MziControlPanel = panel;
            m_MziControl = panel.MziControl;
            // Reassigned from the restored panel so the article's tools button matches that panel.
            ToolsVisible = panel.ToolsVisible;
            MziArticle article = MziArticle.GetArticle(panel);
            if (article != null)
            {
                article.AttachMziControlView(this);
                article.RefreshText();
                article.RefreshNavigationButtons();
            }
        }

        /// <summary>
        /// True when the object's runtime type carries InnerLinksAttribute; false for null.
        /// </summary>
        private static bool HasInnerLinks(object o)
        {
            return (o != null) && ((InnerLinksAttribute)(Reflection.GetAttribute(typeof(InnerLinksAttribute), o.GetType())) != null);
        }

        public bool SupportNavigation
        {
            get { return HasInnerLinks(MziControl); }
        }

        /// <summary>
        /// A control with inner links answers through its own public CanGoBack property, whose
        /// value must be a bool. If it has no such property, the view's own history decides.
        /// </summary>
        public bool CanGoBack
        {
            get
            {
                if (HasInnerLinks(MziControl))
                {
                    PropertyInfo prop = MziControl.GetType().GetProperty("CanGoBack");
                    if (prop != null)
                    {
                        return (bool) prop.GetValue(MziControl, null);
                    }
                }
                return m_ControlHistory.CanGoBack;
            }
        }

        /// <summary>
        /// Mirrors GoBack: it either calls the control's own GoForward or takes the next panel from
        /// ControlHistory.
        /// </summary>
        public void GoForward()
        {
            if (!CanGoForward)
                return;
            if (HasInnerLinks(MziControl))
            {
                MethodInfo info = MziControl.GetType().GetMethod("GoForward");
                if (info != null)
                {
                    info.Invoke(MziControl, Type.EmptyTypes);
                }
                return;
            }
            Control c = MziControlPanel;
            if (c == null)
                return;
            Control parent = c.Parent;
            if (parent == null)
                return;
            MziControlPanel panel = m_ControlHistory.GoForward();
            parent.Controls.Clear();
            parent.Controls.Add(panel);
            m_MziControlPanel = panel;
            m_MziControl = panel.MziControl;
            ToolsVisible = panel.ToolsVisible;
            MziArticle article = MziArticle.GetArticle(panel);
            if (article != null)
            {
                article.AttachMziControlView(this);
                article.RefreshText();
                article.RefreshNavigationButtons();
            }
        }

        /// <summary>
        /// Same lookup as CanGoBack, using the control's CanGoForward property.
        /// </summary>
        public bool CanGoForward
        {
            get
            {
                if (HasInnerLinks(MziControl))
                {
                    PropertyInfo prop = MziControl.GetType().GetProperty("CanGoForward");
                    if (prop != null)
                    {
                        return (bool) prop.GetValue(MziControl, null);
                    }
                }
                return m_ControlHistory.CanGoForward;
            }
        }
        #endregion

        /// <summary>
        /// Null until a panel exists, and again after HandleRemoved.
        /// </summary>
        public ToolBarsManager ToolBarsManager
        {
            get
            {
                if (m_MziControlPanel == null) return null;
                return m_MziControlPanel.ToolBarsManager;
            }
        }
        /// <summary>
        /// Replaces the panel and rewires the property-changed handler; it does not touch the
        /// manager's view lists, which the MziControl setter handles.
        /// </summary>
        private void InternalSetMziControl(IMziControl value)
        {
            // The old control is unhooked before the swap, so it stops reaching this view once
            // replaced.
            if (m_MziControl != null)
            {
                m_MziControl.PropertyChanged -= HandleMziControlPropertyChanged;
                m_MziControl.CaptionChanged -= HandleMziControlCaptionChanged;
            }

            m_MziControl = value;
            Control parent = null;

            /// Remove existing panel if exists
            if (m_MziControlPanel != null)
            {
                // The parent is kept before disposal so the new panel can take the old panel's
                // place.
                parent = m_MziControlPanel.Parent;
                m_MziControlPanel.Dispose();
            }

            /// Create a new panel and add it to the container
            m_MziControlPanel = new MziControlPanel(this);
            if (parent != null)
            {
                // Clearing removes every child of the parent, not only the old panel.
                parent.Controls.Clear();
                parent.Controls.Add(m_MziControlPanel);
            }

            // A page is found only when the new panel has a parent; a fresh view with no parent
            // sends no ControlAddedToPage, nor does a null control.
            MziPage page = MziPage.GetPage(m_MziControlPanel);
            if (page != null && value != null)
            {
                /// Send ControlAddedToPage note
                MziGui.OnAceApplicationEvent(AceApplicationEventType.ControlAddedToPage,value,page);

                /// Send event to control
                Trace.Assert(value != null);
                AceApplicationEventArgs e = new AceApplicationEventArgs(AceApplicationEventType.ControlAddedToPage, value, page);
                value.NotifyEvent(e);
            }

            // A null control, which clears the view, has no handlers to wire.
            if (m_MziControl != null)
            {
                m_MziControl.PropertyChanged += HandleMziControlPropertyChanged;
                m_MziControl.CaptionChanged += HandleMziControlCaptionChanged;
            }
            // Raised even when the value is null, so listeners see the view emptied.
            OnPropertyChanged();
        }

        /// <summary>
        /// Tears the view down when it is taken away. It disposes the panel, stops the mouse
        /// dispatcher, empties the history and unhooks the control's events, leaving both the panel
        /// and control fields null.
        /// </summary>
        internal void HandleRemoved()
        {
            if (m_MziControlPanel != null)
            {
                m_MziControlPanel.Dispose();
            }
            if (m_Dispatcher != null)
            {
                m_Dispatcher.StopDispatch();
            }
            m_Dispatcher = null;
            m_ControlHistory.Clear();
            m_MziControlPanel = null;
            if (m_MziControl != null)
            {
                m_MziControl.PropertyChanged -= HandleMziControlPropertyChanged;
                m_MziControl.CaptionChanged -= HandleMziControlCaptionChanged;
            }
            m_MziControl = null;
        }

        /// <summary>
        /// Any property change of the control is reported as a change of the view itself.
        /// </summary>
        private void HandleMziControlPropertyChanged(object sender, EventArgs e)
        {
            OnPropertyChanged();
        }

        /// <summary>
        /// The control's caption (its items' link...) changed: the article showing the view
        /// writes its title again, on the control's thread.
        /// </summary>
        private void HandleMziControlCaptionChanged(object sender, EventArgs e)
        {
            Control c = sender as Control;
            // Off the UI thread the same handler is queued on the control's thread. If the control
            // has no handle yet, the change is dropped.
            if (c != null && c.InvokeRequired)
            {
                if (c.IsHandleCreated)
                    c.BeginInvoke(new EventHandler(HandleMziControlCaptionChanged), sender, e);
                return;
            }
            if (CaptionChanged != null)
                CaptionChanged(this, EventArgs.Empty);
        }

        internal MziControlPanel MziControlPanel
        {
            get { return m_MziControlPanel; }
        }

        /// <summary>
        /// Shows the control's caption, or a localized placeholder text when the view has no
        /// control.
        /// </summary>
        public override string ToString()
        {
            if (MziControl == null)
            {
                return Locale.GetString(")ריק(");
            }
            return MziControl.Caption;
        }

        /// <summary>
        /// Falls back to the generic image for IMziControl when there is no control.
        /// </summary>
        public Image Image
        {
            get
            {
                if (MziControl == null)
                {
                    return ImageLoader.GetImageForType(typeof(IMziControl));
                }
                return MziControlHelper.GetMziControlImage(MziControl);
            }
        }

        /// <summary>
        /// Null when the control is not a WinForms Control or sits in no article.
        /// </summary>
        public MziArticle GetCurrentArticle()
        {
            Control c = MziControl as Control;
            if (c == null) return null;
            return MziArticle.GetArticle(c);
        }

        [GlobalizedDisplayName("הראה לוח כלים")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(false)]
        public bool ToolsVisible
        {
            get
            {
                if (m_MziControlPanel == null)
                    return false;
                return m_MziControlPanel.ToolsVisible;
            }
            // The article's tools button is set before the equality check, so it is synced even
            // when the panel already has the value. Without a panel the value is dropped, and the
            // getter then reports false.
            set
            {
                if (m_MziControlPanel == null)
                    return;
                MziArticle article = MziArticle.GetArticle(m_MziControlPanel);
                if (article != null)
                {
                    article.SetToolsButton(value);
                }
                if (value == ToolsVisible) return;
                m_MziControlPanel.ToolsVisible = value;
            }
        }

        /// <summary>
        /// Stops and disposes any running dispatcher, then replaces it with a new
        /// MouseEventsDispatcher built from the panel, the given control and the chosen events.
        /// When the view has no control, it logs and returns instead.
        /// </summary>
        public void DispatchTo(Control c, MouseEventsDispatcher.Events events)
        {
            if (MziControl == null)
            {
                Logger.WriteInfo("this.MziControl is null. Very strange");
                return;
            }
            if (m_Dispatcher != null)
            {
                m_Dispatcher.StopDispatch();
                m_Dispatcher.Dispose();
                m_Dispatcher = null;
            }
            m_Dispatcher = new MouseEventsDispatcher(MziControlPanel, c, events);
        }

        /// <summary>
        /// Stops the dispatcher without disposing it; with no dispatcher running it does nothing.
        /// </summary>
        public void StopDispatch()
        {
            if (m_Dispatcher != null)
            {
                m_Dispatcher.StopDispatch();
                m_Dispatcher = null;
            }
        }

        public bool Dispatched
        {
            get { return (m_Dispatcher != null); }
        }

        /// <summary>
        /// Looks in the article that contains the control for a view holding that same instance.
        /// Returns null when the control is not a Control, has no article, or no view holds it.
        /// </summary>
        public static MziControlView GetMziControlView(IMziControl c)
        {
            Control ctrl = c as Control;
            if (ctrl == null) return null;
            MziArticle article = MziArticle.GetArticle(ctrl);
            if (article == null) return null;
            foreach (MziControlView view in article.ControlViewCollection)
            {
                if (view.MziControl == c)
                {
                    return view;
                }
            }
            return null;
        }
        #region Link Object Support
        public IMziControl NavigateTo(MziLink aceLink)
        {
            return NavigateTo(aceLink, NavigateOptions.Default);
        }
        /// <summary>
        /// Default is first resolved from the application's LinkOpensInNewArticle option.
        /// SameArticle replaces this view's control with one built from the link and returns it.
        /// NewArticle asks the mesh holding the current control for an extra panel, then returns
        /// the control added there, or null when the current control is in no mesh. Both paths
        /// raise LinkNavigated application-wide, and also to the link's parent control when it has
        /// one.
        /// </summary>
        public IMziControl NavigateTo(MziLink aceLink, NavigateOptions navigateOptions)
        {
            if (navigateOptions == NavigateOptions.Default)
            {
                if (MziGui.Application.Options.LinkOpensInNewArticle)
                {
                    navigateOptions = NavigateOptions.NewArticle;
                }
                else
                {
                    navigateOptions = NavigateOptions.SameArticle;
                }
            }
            if (navigateOptions == NavigateOptions.SameArticle)
            {
                // The article is found from the old control before MziControl is replaced, and the
                // view is reattached to it afterward.
                MziArticle article = null;
                Control c = MziControl as Control;
                if (c != null)
                {
                    article = MziArticle.GetArticle(c);
                }
                IMziControl newControl = aceLink.CreateControl();
                MziControl = newControl;
                if (article != null)
                {
                    article.AttachMziControlView(this);
                }
                MziGui.OnAceApplicationEvent(AceApplicationEventType.LinkNavigated, aceLink, newControl);
                if (aceLink.ParentControl != null)
                {
                    AceApplicationEventArgs e = new AceApplicationEventArgs(AceApplicationEventType.LinkNavigated, aceLink, newControl);
                    aceLink.ParentControl.NotifyEvent(e);
                }
                return newControl;
            }
            // Any option value other than the two resolved above fails this assertion.
            Trace.Assert(navigateOptions == NavigateOptions.NewArticle);

            MziMesh mesh = MziMesh.GetMesh(MziControl as Control);
            if (mesh == null) return null;
            MziSplitterPanel panel = mesh.CreateExtraPanel(MziControl);
            IMziControl control = aceLink.CreateControl();
            panel.AddControl(control);
            MziGui.OnAceApplicationEvent(AceApplicationEventType.LinkNavigated, aceLink, control);
            if (aceLink.ParentControl != null)
            {
                AceApplicationEventArgs e = new AceApplicationEventArgs(AceApplicationEventType.LinkNavigated, aceLink, control);
                aceLink.ParentControl.NotifyEvent(e);
            }
            return control;
        }
        #endregion

        #region AddedToPageCount
        /// <summary>
        /// Used by entery and exit methods
        /// </summary>
        internal int AddedToPageCount
        {
            get { return m_AddedToPageCount; }
            set { m_AddedToPageCount = value; }
        }
        #endregion

        #region Other
        /// <summary>
        /// Searches the loaded controls one by one for a matching Id. When the match is maximized
        /// and the max placeholder currently holds it, the placeholder is returned instead. Null or
        /// empty ids return null without logging; an id with no match logs an error and returns
        /// null.
        /// </summary>
        public static IMziControl GetControl(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            IApplication app = MziGui.Application;
            foreach (IMziControl c in MziGui.Application.AceControlsManager.LoadedControls)
            {
                if (c.Id == id)
                {
                    if (MziGui.IsMaximized(c) && MziGui.MaxPlaceHolderControl != null)
                    {
                        if (MziGui.MaxPlaceHolderControl.MaximizedControl == c)
                        {
                            return MziGui.MaxPlaceHolderControl;
                        }
                    }
                    return c;
                }
            }
            AceLogger.WriteError("MziControlView: Cannot locate control whose id is {0}", id);
            return null;
        }

        /// <summary>
        /// Appends a ToolBarCollection child to the base element, even when there are no toolbars.
        /// A pending layout is written in preference to the live toolbars, so a layout that was
        /// loaded but never applied is saved unchanged.
        /// </summary>
        public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            XmlElement elem = base.GetXmlElement(doc, saveableOption);
            AceToolBarCollection toolBars;
            if (m_ToolBarsFromLayout != null)
            {
                toolBars = m_ToolBarsFromLayout;
            }
            else
            {
                toolBars = ToolBarCollection;
            }
            XmlElement tbElem = doc.CreateElement("ToolBarCollection");
            elem.AppendChild(tbElem);
            if (toolBars != null)
            {
                XmlElement toolBarElem = toolBars.GetXmlElement(doc, saveableOption);
                tbElem.AppendChild(toolBarElem);
            }
            return elem;
        }

        /// <summary>
        /// Sets the loading flag itself, so the ToolBarCollection assignment at the end stores the
        /// list. The control is bound first because ToolsVisible and the toolbar layout both need
        /// the panel it creates. An id with no loaded control leaves the view without one.
        /// Attributes that are missing or fail to parse leave the current value: for example, an
        /// absent ToolsVisible gives an empty string, TryParse fails and the property is not
        /// touched.
        /// </summary>
        public override void LoadFromElement(XmlElement xmlElement)
        {
            m_IsLoading = true;
            Id = xmlElement.GetAttribute("Id");
            IMziControl control = GetControl(xmlElement.GetAttribute("MziControl"));
            if (control != null)
            {
                MziControl = control;
            }
            bool result = false;
            if (bool.TryParse(xmlElement.GetAttribute("ToolsVisible"), out result))
            {
                ToolsVisible = result;
            }
            string caption = xmlElement.GetAttribute("Caption");
            if (!String.IsNullOrEmpty(caption))
            {
                Caption = caption;
            }
            // A fresh collection is assigned even when the XML has no toolbar element; with a
            // panel present, that empty layout clears every edge panel.
            AceToolBarCollection coll = new AceToolBarCollection();
            XmlElement el = xmlElement.SelectSingleNode("ToolBarCollection/Solvelin.Ace.UI.AceToolBarCollection") as XmlElement;
            if (el != null)
            {
                coll.LoadFromElement(el);
            }
            ToolBarCollection = coll;
            m_IsLoading = false;
        }

        /// <summary>
        /// Builds a detached copy: the caption, a clone of the control, the panel size, the tools
        /// state, the active status, and a new pending list holding the same toolbar entries, which
        /// AdjustToolbars then applies to the clone's panel. InternalSetMziControl is called
        /// directly, so the clone joins no manager view list and, having no parent, sends no
        /// ControlAddedToPage. If there is no control, or its Clone does not yield an IMziControl,
        /// only the caption is copied.
        /// </summary>
        public MziControlView Clone()
        {
            MziControlView clone = new MziControlView();
            clone.Caption = Caption;
            if (MziControl == null)
                return clone;
            IMziControl cloned = MziControl.Clone() as IMziControl;
            if (cloned == null)
            {
                return clone;
            }
            clone.InternalSetMziControl(cloned);
            clone.MziControlPanel.Size = MziControlPanel.Size;
            AceToolBarCollection toolBars;
            if (m_ToolBarsFromLayout != null)
            {
                toolBars = m_ToolBarsFromLayout;
            }
            else
            {
                toolBars = ToolBarCollection;
            }
            clone.m_ToolBarsFromLayout = new AceToolBarCollection();
            foreach (AceToolBar bar in toolBars)
            {
                clone.m_ToolBarsFromLayout.Add(bar);
            }
            clone.ToolsVisible = this.ToolsVisible;
            cloned.ActiveStatus = MziControl.ActiveStatus;
            // The clone's toolbars are refreshed before AdjustToolbars looks them up by name.
            clone.ToolBarsManager.Refresh(true);
            clone.MziControlPanel.ToolBarsLayoutDone = true;
            clone.AdjustToolbars();
            clone.MziControlPanel.OnSkinChanged();
            return clone;
        }
        #endregion
    }
}
