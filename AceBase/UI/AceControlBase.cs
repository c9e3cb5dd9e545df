using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>Marks a control class whose panel holds tabs of its own (IMultiTabMziControl).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class MultiTabAttribute : Attribute
    {
    }

    /// <summary>
    /// Base of the client's panels: skin draw styles by the control's type name (with a private style and
    /// color group of its own), a GUI timer, double click, menus, and, for a [MultiTab]
    /// class, its tabs: each tab keeps the values of the control's [TabData] properties.
    /// </summary>
    public class AceControlBase : MziControlBase, IMultiTabMziControl
    {
        private Timer m_GuiTimer;
        private MziControlTabDataCollection m_TabsData;
        private MultiTabMziControlOrientation m_Orientation = MultiTabMziControlOrientation.Top;
        private static MziControlTabData m_CopiedTab;
        private bool m_RightButtonDown;

        public AceControlBase()
        {
            DoubleClick += HandleDoubleClick;
            if (InDesignMode)
                return;

            m_GuiTimer = new Timer { Interval = 1000 };
            m_GuiTimer.Tick += HandleGuiTimer;
            m_GuiTimer.Start();

            if (IsMultiTab)
            {
                m_TabsData = new MziControlTabDataCollection();
                m_TabsData.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, e);
            }
        }

        protected bool InDesignMode
        {
            get { return DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime; }
        }

        #region Skin

        /// <summary>The control's name in the skin: its type name without the namespace.</summary>
        protected virtual string StyleID
        {
            get { return GetType().Name; }
        }

        /// <summary>Skin XML of the control's own draw styles, used before the skin's.</summary>
        [Saveable]
        [Browsable(false)]
        [DefaultValue(null)]
        public string PrivateStyle { get; set; }

        /// <summary>The color group of the skin the control is drawn with; null for the default one.</summary>
        [Saveable]
        [Browsable(false)]
        [DefaultValue(null)]
        public string PrivateColorRef { get; set; }

        public DrawStyle GetDrawStyle()
        {
            return GetDrawStyle(null, null);
        }

        public DrawStyle GetDrawStyle(string elementsPath)
        {
            return GetDrawStyle(elementsPath, null);
        }

        public DrawStyle GetDrawStyle(string elementsPath, string stance)
        {
            return AceSkinManager.Instance.CurrentSkin.GetDrawStyle(StyleID, this, elementsPath, null, stance);
        }

        public virtual string ControlDisplayName
        {
            get { return Caption; }
        }

        #endregion Skin

        #region Events and menus

        protected virtual void HandleDoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>Called every TimerInterval milliseconds (a second at first) while the control lives.</summary>
        protected virtual void HandleGuiTimer(object sender, EventArgs e)
        {
        }

        [Browsable(false)]
        public int TimerInterval
        {
            get { return m_GuiTimer == null ? 1000 : m_GuiTimer.Interval; }
            set
            {
                if (m_GuiTimer != null)
                    m_GuiTimer.Interval = value;
            }
        }

        /// <summary>Draws the control again in the skin's styles, after its colour group changed.</summary>
        public void ApplySkin()
        {
            OnSkinChanged();
            Invalidate(true);
        }

        protected virtual void SetAllowDrop(bool allow)
        {
            AllowDrop = allow;
        }

        /// <summary>The menu of the point in the control: "Main" unless a control has parts.</summary>
        protected virtual string GetMenuComponent(Point at)
        {
            return "Main";
        }

        protected virtual void ShowMenu(Point at)
        {
            ShowMenu(GetMenuComponent(at), at);
        }

        /// <summary>
        /// A right click on the control, or on a part of it (its grid, chart...; not a control with menus of its own),
        /// shows the menu of the point: once, however many of them pass the click on.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                m_RightButtonDown = true;
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Right || !m_RightButtonDown || IsDisposed)
                return;
            m_RightButtonDown = false;
            // Shown once the click has ended, as the grid or chart under it keeps the mouse until then.
            Point at = e.Location;
            BeginInvoke((MethodInvoker)delegate
            {
                if (!IsDisposed)
                    ShowMenu(at);
            });
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            PassRightClickOf(e.Control);
        }

        private void PassRightClickOf(Control part)
        {
            if (part is AceControlBase)
                return;
            part.MouseDown += HandlePartMouseDown;
            part.MouseUp += HandlePartMouseUp;
            part.ControlAdded += (s, e) => PassRightClickOf(e.Control);
            foreach (Control c in part.Controls)
                PassRightClickOf(c);
        }

        private void HandlePartMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                OnMouseDown(MouseLocation.Translate((Control)sender, this, e));
        }

        private void HandlePartMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                OnMouseUp(MouseLocation.Translate((Control)sender, this, e));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_GuiTimer != null)
            {
                m_GuiTimer.Tick -= HandleGuiTimer;
                m_GuiTimer.Dispose();
                m_GuiTimer = null;
            }
            base.Dispose(disposing);
        }

        #endregion Events and menus

        #region Tabs

        public bool IsMultiTab
        {
            get { return Attribute.IsDefined(GetType(), typeof(MultiTabAttribute)); }
        }

        [Saveable]
        [Browsable(false)]
        public MziControlTabDataCollection TabsData
        {
            get { return m_TabsData; }
            set
            {
                m_TabsData = value;
                if (value != null)
                    value.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, e);
            }
        }

        public int TabCount
        {
            get { return m_TabsData == null ? 0 : m_TabsData.Count; }
        }

        public virtual int SelectedIndex
        {
            get { return m_TabsData == null ? 0 : m_TabsData.SelectedIndex; }
            set
            {
                if (m_TabsData != null)
                    m_TabsData.SelectedIndex = value;
            }
        }

        [Saveable]
        [DefaultValue(MultiTabMziControlOrientation.Top)]
        public virtual MultiTabMziControlOrientation Orientation
        {
            get { return m_Orientation; }
            set { m_Orientation = value; }
        }

        public event EventHandler SelectedIndexChanged;
        public event TabChangeEventHandler TabAdded;
        public event TabChangeEventHandler TabRemoved;

        private PropertyInfo[] TabDataProperties
        {
            get { return GetType().GetProperties().Where(p => Attribute.IsDefined(p, typeof(TabDataAttribute)) && p.CanRead && p.CanWrite).ToArray(); }
        }

        /// <summary>The control's [TabData] values, what a tab keeps.</summary>
        protected NamedPropertyCollection GetTabProperties()
        {
            var props = new NamedPropertyCollection();
            foreach (var p in TabDataProperties)
            {
                object v = p.GetValue(this, null);
                if (v is ICloneable c)
                    v = c.Clone();
                props.Add(new NamedProperty(p.Name, p.PropertyType, v));
            }
            return props;
        }

        /// <summary>Sets the control's [TabData] properties from a tab's values.</summary>
        public void ApplyProperties(NamedPropertyCollection properties)
        {
            if (properties == null)
                return;
            foreach (NamedProperty np in properties)
            {
                var p = GetType().GetProperty(np.Name);
                if (p != null && p.CanWrite)
                    p.SetValue(this, np.Value, null);
            }
        }

        /// <summary>Adds a tab holding the control's current [TabData] values.</summary>
        public virtual void AddTab(bool select, object olist, string tabCaption)
        {
            if (m_TabsData == null)
                return;
            var tab = new MziControlTabData(tabCaption ?? GetDefaultTabCaption(), GetTabProperties());
            m_TabsData.Add(tab, select);
            TabAdded?.Invoke(this, new TabChangeEventArgs(m_TabsData.Count - 1, m_TabsData[m_TabsData.Count - 1]));
        }

        /// <summary>The caption of a tab added without one.</summary>
        protected virtual string GetDefaultTabCaption()
        {
            return "לשונית " + (TabCount + 1);
        }

        /// <summary>
        /// After a layout load, or at the first activation of a new control (no layout to load): a
        /// [MultiTab] control without a tab gets one with its current values, and the tab strip of
        /// its panel shows the tabs.
        /// </summary>
        protected void BuildTabs()
        {
            if (m_TabsData == null)
                return;
            if (m_TabsData.Count == 0)
                AddTab(true, null, null);
            if (Parent != null)
            {
                foreach (var strip in Parent.Controls.OfType<UltraTabSelectionControl>())
                    strip.BuildTabControl();
            }
        }

        protected override void OnControlActivate(bool firstTime)
        {
            if (firstTime && XmlElement == null)
                BuildTabs();
            base.OnControlActivate(firstTime);
        }

        public void RemoveTab(int index)
        {
            if (m_TabsData == null || index < 0 || index >= m_TabsData.Count)
                return;
            var tab = m_TabsData[index];
            m_TabsData.RemoveAt(index);
            TabRemoved?.Invoke(this, new TabChangeEventArgs(index, tab));
        }

        public void CopyTab(int index)
        {
            if (m_TabsData != null && index >= 0 && index < m_TabsData.Count)
                m_CopiedTab = MziObject.DeepCopy(m_TabsData[index]) as MziControlTabData;
        }

        public bool CanPasteTab()
        {
            return m_CopiedTab != null && m_TabsData != null;
        }

        public void PasteTab(int index)
        {
            if (!CanPasteTab())
                return;
            m_TabsData.Add(MziObject.DeepCopy(m_CopiedTab) as MziControlTabData, true);
            TabAdded?.Invoke(this, new TabChangeEventArgs(m_TabsData.Count - 1, m_TabsData[m_TabsData.Count - 1]));
        }

        #endregion Tabs
    }
}
