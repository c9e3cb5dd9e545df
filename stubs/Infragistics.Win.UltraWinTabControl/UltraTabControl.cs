// Stand-in for Infragistics' UltraTabControl (commercial assembly, not served): a Windows Forms
// control that draws a row of tabs on the edge TabOrientation names and shows the page of the
// selected tab in the rest of its area. Clicking a tab selects it; with AllowTabMoving a tab can be
// dragged to another place in the row. Only the members the code calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Infragistics.Win;
using Infragistics.Win.UltraWinTabs;

namespace Infragistics.Win.UltraWinTabControl
{
    /// <summary>
    /// Lays out and draws a row of tabs along one edge of the control and shows the selected tab's
    /// page in the rest of its area. The tabs collection ties each added tab to its owner and calls
    /// OnTabsChanged after an insert or a removal. That method picks the first visible tab when the
    /// selected one is removed, or the first tab after an insert when nothing is selected, and then
    /// calls LayoutTabs. LayoutTabs, which tab property setters also call, measures the visible
    /// tabs, stores each tab's Bounds and the page area, and makes the control the parent of each
    /// page, showing only the selected tab's page. TabFromPoint and OnPaint read the stored Bounds,
    /// so those are current only after a layout. A left mouse down selects a tab and, with
    /// AllowTabMoving, remembers it, so that a mouse up over another tab moves it to that tab's
    /// place and raises TabMoved.
    /// </summary>
    public enum ViewStyle
    {
        Default,
        Standard,
        Office2003,
        Office2007,
    }

    /// <summary>
    /// Wizard shows the pages without the row of tabs.
    /// </summary>
    public enum UltraTabControlStyle
    {
        Default,
        Excel,
        Wizard,
    }

    public class SelectedTabChangedEventArgs : EventArgs
    {
        public SelectedTabChangedEventArgs(UltraTab tab, UltraTab previousSelectedTab)
        {
            Tab = tab;
            PreviousSelectedTab = previousSelectedTab;
        }

        public UltraTab Tab { get; private set; }
        public UltraTab PreviousSelectedTab { get; private set; }
    }

    public delegate void SelectedTabChangedEventHandler(object sender, SelectedTabChangedEventArgs e);

    public class TabMovedEventArgs : EventArgs
    {
        public TabMovedEventArgs(UltraTab tab)
        {
            Tab = tab;
        }

        public UltraTab Tab { get; private set; }
    }

    public delegate void TabMovedEventHandler(object sender, TabMovedEventArgs e);

    /// <summary>
    /// One tab: its text, its page (if any) and its appearances.
    /// </summary>
    public class UltraTab
    {
        private string m_Text = string.Empty;
        private UltraTabPageControl m_TabPage;
        private bool m_Visible = true;

        public UltraTab()
        {
            Appearance = new Appearance();
            HotTrackAppearance = new Appearance();
        }

        public UltraTab(string key, string text) : this()
        {
            Key = key;
            m_Text = text ?? string.Empty;
        }

        internal UltraTabControl Control { get; set; }

        public string Key { get; set; }
        public string ToolTipText { get; set; }
        public object Tag { get; set; }
        public Appearance Appearance { get; private set; }
        public Appearance HotTrackAppearance { get; private set; }

        public string Text
        {
            get { return m_Text; }
            set
            {
                m_Text = value ?? string.Empty;
                if (Control != null)
                    Control.LayoutTabs();
            }
        }

        public bool Visible
        {
            get { return m_Visible; }
            set
            {
                m_Visible = value;
                if (Control != null)
                    Control.LayoutTabs();
            }
        }

        public UltraTabPageControl TabPage
        {
            get { return m_TabPage; }
            set
            {
                if (m_TabPage != null)
                    m_TabPage.Tab = null;
                m_TabPage = value;
                if (m_TabPage != null)
                    m_TabPage.Tab = this;
                if (Control != null)
                    Control.LayoutTabs();
            }
        }

        public int Index
        {
            get { return Control == null ? -1 : Control.Tabs.IndexOf(this); }
        }

        /// <summary>
        /// The position among the visible tabs, -1 for a hidden tab.
        /// </summary>
        public int VisibleIndex
        {
            get
            {
                if (Control == null || !m_Visible)
                    return -1;
                int i = 0;
                foreach (UltraTab t in Control.Tabs)
                {
                    if (t == this)
                        return i;
                    if (t.Visible)
                        i++;
                }
                return -1;
            }
        }

        internal Rectangle Bounds { get; set; }
    }

    public class UltraTabsCollection : IEnumerable
    {
        private readonly List<UltraTab> m_Tabs = new List<UltraTab>();
        private readonly UltraTabControl m_Owner;

        internal UltraTabsCollection(UltraTabControl owner)
        {
            m_Owner = owner;
        }

        public int Count
        {
            get { return m_Tabs.Count; }
        }

        public UltraTab this[int index]
        {
            get { return m_Tabs[index]; }
        }

        public int IndexOf(UltraTab tab)
        {
            return m_Tabs.IndexOf(tab);
        }

        public int Add(UltraTab tab)
        {
            Insert(m_Tabs.Count, tab);
            return m_Tabs.Count - 1;
        }

        public UltraTab Add(string key, string text)
        {
            return Insert(m_Tabs.Count, key, text);
        }

        public UltraTab Insert(int index, string key, string text)
        {
            UltraTab tab = new UltraTab(key, text);
            Insert(index, tab);
            return tab;
        }

        private void Insert(int index, UltraTab tab)
        {
            tab.Control = m_Owner;
            m_Tabs.Insert(index, tab);
            m_Owner.OnTabsChanged(null);
        }

        public void Remove(UltraTab tab)
        {
            if (m_Tabs.Remove(tab))
                Removed(tab);
        }

        public void RemoveAt(int index)
        {
            UltraTab tab = m_Tabs[index];
            m_Tabs.RemoveAt(index);
            Removed(tab);
        }

        public void Clear()
        {
            UltraTab[] tabs = m_Tabs.ToArray();
            m_Tabs.Clear();
            foreach (UltraTab tab in tabs)
                Removed(tab);
        }

        /// <summary>
        /// A removed tab's page leaves the control and is disposed.
        /// </summary>
        private void Removed(UltraTab tab)
        {
            tab.Control = null;
            UltraTabPageControl page = tab.TabPage;
            if (page != null)
            {
                m_Owner.Controls.Remove(page);
                page.Dispose();
            }
            m_Owner.OnTabsChanged(tab);
        }

        internal void Move(UltraTab tab, int newIndex)
        {
            m_Tabs.Remove(tab);
            m_Tabs.Insert(Math.Max(0, Math.Min(newIndex, m_Tabs.Count)), tab);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Tabs.ToArray().GetEnumerator();
        }
    }

    /// <summary>
    /// The page a tab shows; the control sizes it to its page area while its tab is selected.
    /// </summary>
    public class UltraTabPageControl : Panel
    {
        public UltraTab Tab { get; internal set; }
    }

    public class UltraTabControl : Control
    {
        private readonly UltraTabsCollection m_Tabs;
        private UltraTab m_SelectedTab;
        private TabOrientation m_TabOrientation = TabOrientation.TopLeft;
        private UltraTabControlStyle m_Style;
        private Rectangle m_PageArea;
        private UltraTab m_DraggedTab;
        private Point m_DragStart;
        private readonly ToolTip m_ToolTip = new ToolTip();
        private UltraTab m_ToolTipTab;

        public UltraTabControl()
        {
            m_Tabs = new UltraTabsCollection(this);
            Appearance = new Appearance();
            SelectedTabAppearance = new Appearance();
            TabPadding = new Size(3, 2);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public event SelectedTabChangedEventHandler SelectedTabChanged;
        public event TabMovedEventHandler TabMoved;

        public UltraTabsCollection Tabs
        {
            get { return m_Tabs; }
        }

        public Appearance Appearance { get; private set; }
        public Appearance SelectedTabAppearance { get; private set; }
        public ViewStyle ViewStyle { get; set; }
        public ImageList ImageList { get; set; }
        public bool ShowToolTips { get; set; }
        public bool AllowTabMoving { get; set; }

        public Size TabPadding { get; set; }

        private int m_InterTabSpacing;
        public int InterTabSpacing
        {
            get { return m_InterTabSpacing; }
            set { m_InterTabSpacing = value; LayoutTabs(); }
        }

        public UltraTabControlStyle Style
        {
            get { return m_Style; }
            set { m_Style = value; LayoutTabs(); }
        }

        public TabOrientation TabOrientation
        {
            get { return m_TabOrientation; }
            set { m_TabOrientation = value; LayoutTabs(); }
        }

        /// <summary>
        /// The size of the area the pages are shown in.
        /// </summary>
        public Size TabPageSize
        {
            get { return m_PageArea.Size; }
        }

        /// <summary>
        /// Selecting raises SelectedTabChanged with the tab selected before; null selects nothing.
        /// </summary>
        public UltraTab SelectedTab
        {
            get { return m_SelectedTab; }
            set
            {
                if (value != null && value.Control != this)
                    return;
                if (value == m_SelectedTab)
                    return;
                UltraTab previous = m_SelectedTab;
                m_SelectedTab = value;
                LayoutTabs();
                if (SelectedTabChanged != null)
                    SelectedTabChanged(this, new SelectedTabChangedEventArgs(value, previous));
            }
        }

        public UltraTab TabFromPoint(Point pt)
        {
            foreach (UltraTab tab in m_Tabs)
            {
                if (tab.Visible && tab.Bounds.Contains(pt))
                    return tab;
            }
            return null;
        }

        internal void OnTabsChanged(UltraTab removed)
        {
            if (removed != null && removed == m_SelectedTab)
            {
                m_SelectedTab = null;
                UltraTab next = null;
                foreach (UltraTab t in m_Tabs)
                {
                    if (t.Visible)
                    {
                        next = t;
                        break;
                    }
                }
                SelectedTab = next;
            }
            else if (m_SelectedTab == null && m_Tabs.Count > 0 && removed == null)
            {
                SelectedTab = m_Tabs[0];
            }
            LayoutTabs();
        }

        private bool Vertical
        {
            get
            {
                return m_TabOrientation == TabOrientation.LeftTop || m_TabOrientation == TabOrientation.LeftBottom
                    || m_TabOrientation == TabOrientation.RightTop || m_TabOrientation == TabOrientation.RightBottom;
            }
        }

        private Image GetImage(UltraTab tab)
        {
            object o = tab.Appearance.Image ?? tab.HotTrackAppearance.Image;
            Image img = o as Image;
            if (img == null && o is int && ImageList != null && (int)o >= 0 && (int)o < ImageList.Images.Count)
                img = ImageList.Images[(int)o];
            return img;
        }

        private Size MeasureTab(UltraTab tab)
        {
            Size text = TextRenderer.MeasureText(tab.Text, Font);
            Image img = GetImage(tab);
            int w = text.Width + 2 * TabPadding.Width + (img != null ? img.Width + 2 : 0);
            int h = Math.Max(text.Height, img != null ? img.Height : 0) + 2 * TabPadding.Height;
            return Vertical ? new Size(h, w) : new Size(w, h);
        }

        /// <summary>
        /// Places the tabs along their edge and the selected tab's page in the rest of the area.
        /// </summary>
        internal void LayoutTabs()
        {
            Rectangle r = ClientRectangle;
            int thickness = 0;
            if (m_Style != UltraTabControlStyle.Wizard)
            {
                foreach (UltraTab tab in m_Tabs)
                {
                    if (tab.Visible)
                    {
                        Size s = MeasureTab(tab);
                        thickness = Math.Max(thickness, Vertical ? s.Width : s.Height);
                    }
                }
            }

            bool startAtEnd = m_TabOrientation == TabOrientation.TopRight || m_TabOrientation == TabOrientation.BottomRight
                || m_TabOrientation == TabOrientation.LeftBottom || m_TabOrientation == TabOrientation.RightBottom;
            int pos = 0;
            foreach (UltraTab tab in m_Tabs)
            {
                if (!tab.Visible || thickness == 0)
                {
                    tab.Bounds = Rectangle.Empty;
                    continue;
                }
                Size s = MeasureTab(tab);
                int length = Vertical ? s.Height : s.Width;
                int along = startAtEnd ? (Vertical ? r.Height : r.Width) - pos - length : pos;
                switch (m_TabOrientation)
                {
                    case TabOrientation.BottomLeft:
                    case TabOrientation.BottomRight:
                        tab.Bounds = new Rectangle(along, r.Bottom - thickness, length, thickness);
                        break;
                    case TabOrientation.LeftTop:
                    case TabOrientation.LeftBottom:
                        tab.Bounds = new Rectangle(0, along, thickness, length);
                        break;
                    case TabOrientation.RightTop:
                    case TabOrientation.RightBottom:
                        tab.Bounds = new Rectangle(r.Right - thickness, along, thickness, length);
                        break;
                    default:
                        tab.Bounds = new Rectangle(along, 0, length, thickness);
                        break;
                }
                pos += length + m_InterTabSpacing;
            }

            switch (m_TabOrientation)
            {
                case TabOrientation.BottomLeft:
                case TabOrientation.BottomRight:
                    m_PageArea = new Rectangle(0, 0, r.Width, Math.Max(0, r.Height - thickness));
                    break;
                case TabOrientation.LeftTop:
                case TabOrientation.LeftBottom:
                    m_PageArea = new Rectangle(thickness, 0, Math.Max(0, r.Width - thickness), r.Height);
                    break;
                case TabOrientation.RightTop:
                case TabOrientation.RightBottom:
                    m_PageArea = new Rectangle(0, 0, Math.Max(0, r.Width - thickness), r.Height);
                    break;
                default:
                    m_PageArea = new Rectangle(0, thickness, r.Width, Math.Max(0, r.Height - thickness));
                    break;
            }

            foreach (UltraTab tab in m_Tabs)
            {
                UltraTabPageControl page = tab.TabPage;
                if (page == null)
                    continue;
                if (page.Parent != this)
                    Controls.Add(page);
                if (tab == m_SelectedTab)
                {
                    page.Bounds = m_PageArea;
                    page.Visible = true;
                }
                else
                {
                    page.Visible = false;
                }
            }
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutTabs();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            LayoutTabs();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color back = Appearance.BackColor.IsEmpty ? BackColor : Appearance.BackColor;
            using (Brush b = new SolidBrush(back))
                e.Graphics.FillRectangle(b, ClientRectangle);

            foreach (UltraTab tab in m_Tabs)
            {
                if (!tab.Visible || tab.Bounds.IsEmpty)
                    continue;
                bool selected = tab == m_SelectedTab;
                Appearance a = selected ? SelectedTabAppearance : tab.Appearance;
                Color tabBack = !a.BackColor.IsEmpty ? a.BackColor : (selected ? SystemColors.Window : SystemColors.Control);
                Color tabFore = !a.ForeColor.IsEmpty ? a.ForeColor : (!tab.Appearance.ForeColor.IsEmpty ? tab.Appearance.ForeColor : ForeColor);
                Rectangle tr = tab.Bounds;
                using (Brush b = new SolidBrush(tabBack))
                    e.Graphics.FillRectangle(b, tr);
                if (Appearance.BorderAlpha != Alpha.Transparent)
                    e.Graphics.DrawRectangle(SystemPens.ControlDark, tr.X, tr.Y, tr.Width - 1, tr.Height - 1);

                Image img = GetImage(tab);
                Rectangle textRect = tr;
                if (img != null)
                {
                    e.Graphics.DrawImage(img, tr.X + TabPadding.Width, tr.Y + (tr.Height - img.Height) / 2, img.Width, img.Height);
                    textRect = new Rectangle(tr.X + img.Width + 2, tr.Y, Math.Max(0, tr.Width - img.Width - 2), tr.Height);
                }
                TextRenderer.DrawText(e.Graphics, tab.Text, Font, textRect, tabFore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            UltraTab tab = TabFromPoint(e.Location);
            if (tab != null && e.Button == MouseButtons.Left)
            {
                SelectedTab = tab;
                m_DraggedTab = AllowTabMoving ? tab : null;
                m_DragStart = e.Location;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (ShowToolTips)
            {
                UltraTab tab = TabFromPoint(e.Location);
                if (tab != m_ToolTipTab)
                {
                    m_ToolTipTab = tab;
                    m_ToolTip.SetToolTip(this, tab == null ? null : tab.ToolTipText);
                }
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Dropping a dragged tab on another tab puts it at that tab's place.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            UltraTab dragged = m_DraggedTab;
            m_DraggedTab = null;
            if (dragged != null && dragged.Control == this && e.Location != m_DragStart)
            {
                UltraTab target = TabFromPoint(e.Location);
                if (target != null && target != dragged)
                {
                    m_Tabs.Move(dragged, m_Tabs.IndexOf(target));
                    LayoutTabs();
                    if (TabMoved != null)
                        TabMoved(this, new TabMovedEventArgs(dragged));
                }
            }
            base.OnMouseUp(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_ToolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
