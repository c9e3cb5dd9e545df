using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A title bar drawn with lightweight controls: the icon at the left, buttons aligned to the
    /// left (after the icon) or to the right edge, and the caption between them. The caption may
    /// hold markup links (MLRenderer); clicking one raises CaptionLinkClicked. When the bar is too
    /// narrow for its buttons it turns to small mode.
    /// </summary>
    public class TitleBarLT : Control, ILTControl
    {
        private const int IconSize = 16;
        private const int ButtonSpacing = 1;

        private readonly LTControlsCollection m_LTControls;
        private readonly LTTitlePanel m_TitlePanel = new LTTitlePanel();
        private readonly MLRenderer m_Renderer = new MLRenderer();
        private readonly ToolTip m_ToolTip = new ToolTip();
        private Image m_Icon;
        private StringAlignment m_TextAlignment = StringAlignment.Near;
        private bool m_SmallMode;
        private bool m_ModeSet;
        private bool m_InLayout;
        private int m_NormalWidth;
        private bool m_Active = true;
        private Rectangle m_UpdRect;
        private LTControlWithEvents m_Hot;
        private LTControlWithEvents m_Pressed;
        private string m_ToolTipShown;

        public TitleBarLT()
        {
            m_LTControls = new LTControlsCollection(this);
            m_TitlePanel.LTParent = this;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            InactiveBackColor = SystemColors.InactiveCaption;
            InactiveForeColor = SystemColors.InactiveCaptionText;
            ToolTipBackColor = SystemColors.Info;
            ToolTipForeColor = SystemColors.InfoText;
            LightColor = SystemColors.ControlLight;
            LightBorderColor = SystemColors.ControlDark;
        }

        /// <summary>
        /// A markup link of the caption was clicked; Id and Text are the link's.
        /// </summary>
        public event EventHandler<TitleBarCaptionEventArgs> CaptionLinkClicked;

        public LTControlsCollection LTControls
        {
            get { return m_LTControls; }
        }

        string ILTControl.Name
        {
            get { return Name; }
        }

        public ContentAlignment Alignment { get; set; }
        public ILTControl LTParent { get; set; }

        public Control HostControl
        {
            get { return this; }
        }

        public Size GetPreferredSize()
        {
            return Size;
        }

        void ILTControl.Paint(Graphics g)
        {
            foreach (ILTControl c in m_LTControls)
            {
                if (c.Visible)
                    c.Paint(g);
            }
        }

        public Image Icon
        {
            get { return m_Icon; }
            set
            {
                m_Icon = value;
                Invalidate();
            }
        }

        public StringAlignment TextAlignment
        {
            get { return m_TextAlignment; }
            set
            {
                m_TextAlignment = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The tool tip of the caption.
        /// </summary>
        public string CaptionTipText { get; set; }

        /// <summary>
        /// The caption's text without its markup.
        /// </summary>
        public string Caption
        {
            get { return MLRenderer.GetInnerText(Text); }
        }

        public Color InactiveBackColor { get; set; }
        public Color InactiveForeColor { get; set; }
        public Color ToolTipBackColor { get; set; }
        public Color ToolTipForeColor { get; set; }
        public Color LightColor { get; set; }
        public Color LightBorderColor { get; set; }

        /// <summary>
        /// An inactive bar is drawn in the inactive colours.
        /// </summary>
        public bool Active
        {
            get { return m_Active; }
            set
            {
                if (m_Active == value)
                    return;
                m_Active = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Set when the bar is too narrow for all of its buttons.
        /// </summary>
        public bool SmallMode
        {
            get { return m_SmallMode; }
            private set
            {
                if (m_SmallMode == value)
                    return;
                m_SmallMode = value;
                OnSmallModeChanged();
            }
        }

        protected virtual void OnSmallModeChanged()
        {
        }

        /// <summary>
        /// The area of the buttons last laid out; setting it repaints that area.
        /// </summary>
        protected Rectangle mm_LTControlsUpdRect
        {
            get { return m_UpdRect; }
            set
            {
                m_UpdRect = value;
                Invalidate(value);
            }
        }

        /// <summary>
        /// Places the buttons, right-aligned ones from the right edge (the last one rightmost),
        /// the others after the icon, and returns the area they take.
        /// </summary>
        protected Rectangle PositionButtons()
        {
            int right = ClientSize.Width - ButtonSpacing;
            int left = IconSize + 2;
            Rectangle area = Rectangle.Empty;
            for (int i = m_LTControls.Count - 1; i >= 0; i--)
            {
                ILTControl c = m_LTControls[i];
                if (!c.Visible || !IsRightAligned(c))
                    continue;
                Size s = c.GetPreferredSize();
                right -= s.Width;
                c.Bounds = new Rectangle(right, (ClientSize.Height - s.Height) / 2, s.Width, s.Height);
                right -= ButtonSpacing;
                area = area.IsEmpty ? c.Bounds : Rectangle.Union(area, c.Bounds);
            }
            foreach (ILTControl c in m_LTControls)
            {
                if (!c.Visible || IsRightAligned(c))
                    continue;
                Size s = c.GetPreferredSize();
                c.Bounds = new Rectangle(left, (ClientSize.Height - s.Height) / 2, s.Width, s.Height);
                left += s.Width + ButtonSpacing;
                area = area.IsEmpty ? c.Bounds : Rectangle.Union(area, c.Bounds);
            }
            m_TitlePanel.Bounds = new Rectangle(left, 0, Math.Max(0, right - left), ClientSize.Height);
            return area;
        }

        private static bool IsRightAligned(ILTControl c)
        {
            return c.Alignment == ContentAlignment.MiddleRight || c.Alignment == ContentAlignment.TopRight
                || c.Alignment == ContentAlignment.BottomRight;
        }

        /// <summary>
        /// Lays the buttons out again and decides small mode: the bar is small when its buttons
        /// leave less than 16 pixels for the caption, and normal again once it is as wide as its
        /// normal buttons needed. The first layout with a width starts the bar in the normal mode,
        /// which puts its buttons. The buttons that a change of mode adds and removes are laid out
        /// once, after it, and do not decide the mode again.
        /// </summary>
        internal void PerformLTLayout()
        {
            if (m_InLayout)
                return;
            m_InLayout = true;
            try
            {
                if (!m_ModeSet && ClientSize.Width > 0)
                {
                    m_ModeSet = true;
                    OnSmallModeChanged();
                }
                int needed = IconSize + 2 + 16;
                foreach (ILTControl c in m_LTControls)
                {
                    if (c.Visible)
                        needed += c.GetPreferredSize().Width + ButtonSpacing;
                }
                if (!m_SmallMode && ClientSize.Width > 0 && ClientSize.Width < needed)
                {
                    m_NormalWidth = needed;
                    SmallMode = true;
                }
                else if (m_SmallMode && ClientSize.Width >= m_NormalWidth)
                    SmallMode = false;
                mm_LTControlsUpdRect = PositionButtons();
            }
            finally
            {
                m_InLayout = false;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PerformLTLayout();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color back = m_Active ? BackColor : InactiveBackColor;
            Color fore = m_Active ? ForeColor : InactiveForeColor;
            using (Brush b = new SolidBrush(back))
                e.Graphics.FillRectangle(b, ClientRectangle);
            if (m_Icon != null)
                e.Graphics.DrawImage(m_Icon, 1, (ClientSize.Height - IconSize) / 2, IconSize, IconSize);

            Rectangle textArea = m_TitlePanel.Bounds;
            if (m_Icon != null && textArea.X < IconSize + 2)
                textArea = new Rectangle(IconSize + 2, textArea.Y, Math.Max(0, textArea.Right - IconSize - 2), textArea.Height);
            m_Renderer.Input = Text;
            m_Renderer.DefaultTextColor = fore;
            m_Renderer.DefaultFontFace = Font.Name;
            m_Renderer.DefaultFontSize = Font.Size;
            m_Renderer.DefaultFontStyle = Font.Style;
            m_Renderer.RightToLeft = m_TextAlignment == StringAlignment.Far ? RightToLeft.Yes : RightToLeft.No;
            m_Renderer.TextAreaBounds = textArea;
            m_Renderer.Render(e.Graphics, false);

            ((ILTControl)this).Paint(e.Graphics);
            base.OnPaint(e);
        }

        /// <summary>
        /// The lightweight control under the point: a button, or null for the caption area. cap
        /// tells whether the point is on a link of the caption.
        /// </summary>
        protected LTControlWithEvents GetControlMouseOn(Point p, out bool cap)
        {
            cap = false;
            foreach (ILTControl c in m_LTControls)
            {
                LTControlWithEvents ce = c as LTControlWithEvents;
                if (ce != null && c.Visible && c.Bounds.Contains(p))
                    return ce;
            }
            if (m_TitlePanel.Bounds.Contains(p))
                cap = CaptionLinkAt(p) != null;
            return null;
        }

        /// <summary>
        /// The link of the caption under the point, or null.
        /// </summary>
        internal TitleBarCaptionEventArgs CaptionLinkAt(Point p)
        {
            if (!m_TitlePanel.Bounds.Contains(p))
                return null;
            // the renderer takes the point from the left of the text it drew
            string id;
            string text = m_Renderer.GetHitText(new Point(p.X - m_Renderer.VisibleTextArea.X, p.Y - m_Renderer.VisibleTextArea.Y), out id);
            if (string.IsNullOrEmpty(text))
                return null;
            return new TitleBarCaptionEventArgs(id, text);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool cap;
            LTControlWithEvents c = GetControlMouseOn(e.Location, out cap);
            if (c != m_Hot)
            {
                if (m_Hot != null)
                {
                    m_Hot.Hot = false;
                    m_Hot.OnMouseLeave(EventArgs.Empty);
                }
                m_Hot = c;
                if (m_Hot != null)
                {
                    m_Hot.Hot = true;
                    m_Hot.OnMouseEnter(EventArgs.Empty);
                }
                Invalidate();
            }
            Cursor = (c != null && c.Cursor != null) ? c.Cursor : (cap ? Cursors.Hand : Cursors.Default);
            string tip = c != null ? c.ToolTipText : CaptionTipText;
            if (tip != m_ToolTipShown)
            {
                m_ToolTipShown = tip;
                m_ToolTip.SetToolTip(this, tip);
            }
            if (c != null)
                c.OnMouseMove(e);
            if (m_Pressed != null && m_Pressed != c)
                m_Pressed.OnMouseMove(e);
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (m_Hot != null)
            {
                m_Hot.Hot = false;
                m_Hot.OnMouseLeave(e);
                m_Hot = null;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            bool cap;
            m_Pressed = GetControlMouseOn(e.Location, out cap);
            if (m_Pressed != null)
                m_Pressed.OnMouseDown(e);
            base.OnMouseDown(e);
        }

        /// <summary>
        /// A press and release on the same enabled button clicks it; a click on a caption link
        /// raises CaptionLinkClicked.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool cap;
            LTControlWithEvents c = GetControlMouseOn(e.Location, out cap);
            LTControlWithEvents pressed = m_Pressed;
            m_Pressed = null;
            if (pressed != null)
            {
                pressed.OnMouseUp(e);
                if (c == pressed && pressed.Enabled)
                {
                    if (e.Button == MouseButtons.Left)
                        pressed.OnClick(EventArgs.Empty);
                    // a close button's click takes the bar with its window
                    if (IsDisposed)
                        return;
                    Point screen = PointToScreen(e.Location);
                    pressed.OnMouseClick(new MouseEventArgs(e.Button, e.Clicks, screen.X, screen.Y, e.Delta));
                    if (e.Button == MouseButtons.Right && pressed.ContextMenuStrip != null)
                        pressed.ContextMenuStrip.Show(this, e.Location);
                }
            }
            else if (cap && e.Button == MouseButtons.Left && CaptionLinkClicked != null)
            {
                TitleBarCaptionEventArgs link = CaptionLinkAt(e.Location);
                if (link != null)
                    CaptionLinkClicked(this, link);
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
