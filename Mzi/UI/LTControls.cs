using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A lightweight control: no window of its own; its host control lays it out, paints it and
    /// passes it the mouse.
    /// </summary>
    public interface ILTControl
    {
        string Name { get; }
        Rectangle Bounds { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        ContentAlignment Alignment { get; set; }
        ILTControl LTParent { get; set; }
        LTControlsCollection LTControls { get; }
        Control HostControl { get; }
        Size GetPreferredSize();
        void Paint(Graphics g);
    }

    /// <summary>
    /// The lightweight children of a host; tells when one is added or removed and when it is
    /// cleared.
    /// </summary>
    public class LTControlsCollection : Collection<ILTControl>
    {
        private readonly ILTControl m_Owner;

        public LTControlsCollection(ILTControl owner)
        {
            m_Owner = owner;
        }

        public event EventHandler ItemAdded;
        public event EventHandler ItemRemoved;
        public event EventHandler AfterClear;

        public void Insert(ILTControl control, int index)
        {
            Insert(index, control);
        }

        protected override void InsertItem(int index, ILTControl item)
        {
            base.InsertItem(index, item);
            item.LTParent = m_Owner;
            LTControl.UpdateParent(m_Owner);
            if (ItemAdded != null)
                ItemAdded(this, EventArgs.Empty);
        }

        protected override void RemoveItem(int index)
        {
            ILTControl item = this[index];
            base.RemoveItem(index);
            if (item.LTParent == m_Owner)
                item.LTParent = null;
            LTControl.UpdateParent(m_Owner);
            if (ItemRemoved != null)
                ItemRemoved(this, EventArgs.Empty);
        }

        protected override void ClearItems()
        {
            foreach (ILTControl item in this)
            {
                if (item.LTParent == m_Owner)
                    item.LTParent = null;
            }
            base.ClearItems();
            LTControl.UpdateParent(m_Owner);
            if (AfterClear != null)
                AfterClear(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Base of the lightweight controls.
    /// </summary>
    public class LTControl : ILTControl, IDisposable
    {
        private Rectangle m_Bounds;
        private bool m_Visible = true;
        private bool m_Enabled = true;
        private readonly LTControlsCollection m_LTControls;

        public LTControl() : this(string.Empty)
        {
        }

        public LTControl(string name)
        {
            Name = name;
            Alignment = ContentAlignment.MiddleLeft;
            m_LTControls = new LTControlsCollection(this);
        }

        public string Name { get; set; }
        public ContentAlignment Alignment { get; set; }
        public ILTControl LTParent { get; set; }
        public object Tag { get; set; }

        public LTControlsCollection LTControls
        {
            get { return m_LTControls; }
        }

        /// <summary>
        /// The real control the lightweight control is drawn on, found through its parents.
        /// </summary>
        public Control HostControl
        {
            get
            {
                for (ILTControl p = LTParent; p != null; p = p.LTParent)
                {
                    if (p.HostControl != null)
                        return p.HostControl;
                }
                return null;
            }
        }

        public Rectangle Bounds
        {
            get { return m_Bounds; }
            set
            {
                if (m_Bounds == value)
                    return;
                m_Bounds = value;
                UpdateParent(this);
            }
        }

        public bool Visible
        {
            get { return m_Visible; }
            set
            {
                if (m_Visible == value)
                    return;
                m_Visible = value;
                UpdateParent(this);
            }
        }

        public bool Enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                UpdateParent(this);
            }
        }

        public virtual Size GetPreferredSize()
        {
            return m_Bounds.Size;
        }

        /// <summary>
        /// Where the control is on its host; a new location keeps the size.
        /// </summary>
        public Point Location
        {
            get { return m_Bounds.Location; }
            set { Bounds = new Rectangle(value, m_Bounds.Size); }
        }

        public int Width
        {
            get { return m_Bounds.Width; }
        }

        public int Height
        {
            get { return m_Bounds.Height; }
        }

        /// <summary>
        /// A point of the host (the control's own coordinates are its host's) on the screen; the
        /// point itself while the control has no host.
        /// </summary>
        public Point PointToScreen(Point p)
        {
            Control host = HostControl;
            return host != null ? host.PointToScreen(p) : p;
        }

        /// <summary>
        /// Paints the children; a subclass paints itself first.
        /// </summary>
        public virtual void Paint(Graphics g)
        {
            foreach (ILTControl c in m_LTControls)
            {
                if (c.Visible)
                    c.Paint(g);
            }
        }

        /// <summary>
        /// Repaints the real control the lightweight control is shown on.
        /// </summary>
        public static void UpdateParent(ILTControl c)
        {
            if (c == null)
                return;
            Control host = c.HostControl;
            if (host != null && !host.IsDisposed)
            {
                TitleBarLT bar = host as TitleBarLT;
                if (bar != null)
                    bar.PerformLTLayout();
                host.Invalidate();
            }
        }

        public virtual void Dispose()
        {
            m_LTControls.Clear();
            LTParent = null;
        }
    }

    /// <summary>
    /// A lightweight control that takes the mouse: enter, leave, down, up and click, and a tool
    /// tip.
    /// </summary>
    public class LTControlWithEvents : LTControl
    {
        public LTControlWithEvents() : base()
        {
        }

        public LTControlWithEvents(string name) : base(name)
        {
        }

        public event EventHandler Click;
        public event EventHandler MouseEnter;
        public event EventHandler MouseLeave;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseUp;
        public event MouseEventHandler MouseMove;

        /// <summary>
        /// A press and release on the control; the event's point is on the screen, where a menu
        /// opened from it shows.
        /// </summary>
        public event MouseEventHandler MouseClick;

        /// <summary>
        /// Shown at the pointer on a right click.
        /// </summary>
        public ContextMenuStrip ContextMenuStrip { get; set; }

        public string ToolTipText { get; set; }
        public Cursor Cursor { get; set; }
        internal bool Hot { get; set; }
        internal bool Pressed { get; set; }

        protected internal virtual void OnClick(EventArgs e)
        {
            if (Click != null)
                Click(this, e);
        }

        protected internal virtual void OnMouseClick(MouseEventArgs e)
        {
            if (MouseClick != null)
                MouseClick(this, e);
        }

        protected internal virtual void OnMouseEnter(EventArgs e)
        {
            if (MouseEnter != null)
                MouseEnter(this, e);
        }

        protected internal virtual void OnMouseLeave(EventArgs e)
        {
            if (MouseLeave != null)
                MouseLeave(this, e);
        }

        protected internal virtual void OnMouseDown(MouseEventArgs e)
        {
            if (MouseDown != null)
                MouseDown(this, e);
        }

        protected internal virtual void OnMouseUp(MouseEventArgs e)
        {
            if (MouseUp != null)
                MouseUp(this, e);
        }

        protected internal virtual void OnMouseMove(MouseEventArgs e)
        {
            if (MouseMove != null)
                MouseMove(this, e);
        }
    }

    /// <summary>
    /// A button showing an image; lit while the mouse is over it.
    /// </summary>
    public class LTExButton : LTControlWithEvents
    {
        private Image m_Image;

        public LTExButton(string name) : base(name)
        {
            AutoInActiveColor = true;
            TextAlignV = StringAlignment.Center;
        }

        /// <summary>
        /// On an inactive title bar the image is drawn faded.
        /// </summary>
        public bool AutoInActiveColor { get; set; }

        /// <summary>
        /// Where the image sits vertically in the button: Near at the top, Far at the bottom.
        /// </summary>
        public StringAlignment TextAlignV { get; set; }

        public Image Image
        {
            get { return m_Image; }
            set
            {
                m_Image = value;
                UpdateParent(this);
            }
        }

        public override Size GetPreferredSize()
        {
            return m_Image == null ? new Size(16, 16) : new Size(m_Image.Width + 4, m_Image.Height + 4);
        }

        public override void Paint(Graphics g)
        {
            TitleBarLT bar = HostControl as TitleBarLT;
            Rectangle r = Bounds;
            if (Hot && Enabled && bar != null)
            {
                using (Brush b = new SolidBrush(bar.LightColor))
                    g.FillRectangle(b, r);
                using (Pen p = new Pen(bar.LightBorderColor))
                    g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            }
            if (m_Image != null)
            {
                int y = TextAlignV == StringAlignment.Near ? r.Y : TextAlignV == StringAlignment.Far
                    ? r.Bottom - m_Image.Height : r.Y + (r.Height - m_Image.Height) / 2;
                Point at = new Point(r.X + (r.Width - m_Image.Width) / 2, y);
                if (Enabled && AutoInActiveColor && bar != null && !bar.Active)
                {
                    using (ImageAttributes faded = new ImageAttributes())
                    {
                        faded.SetColorMatrix(new ColorMatrix { Matrix33 = 0.5f });
                        g.DrawImage(m_Image, new Rectangle(at, m_Image.Size), 0, 0, m_Image.Width, m_Image.Height, GraphicsUnit.Pixel, faded);
                    }
                }
                else if (Enabled)
                    g.DrawImage(m_Image, at.X, at.Y, m_Image.Width, m_Image.Height);
                else
                    ControlPaint.DrawImageDisabled(g, m_Image, at.X, at.Y, Color.Transparent);
            }
            base.Paint(g);
        }
    }

    /// <summary>
    /// The caption area of a title bar.
    /// </summary>
    public class LTTitlePanel : LTControlWithEvents
    {
        public LTTitlePanel() : base("Title")
        {
        }
    }

    /// <summary>
    /// A lightweight text.
    /// </summary>
    public class LTLabel : LTControlWithEvents
    {
        private string m_Text = string.Empty;

        public LTLabel() : base("Label")
        {
        }

        public Color ForeColor { get; set; } = Color.Empty;
        public Color BackColor { get; set; } = Color.Empty;
        public Font Font { get; set; }
        public ContentAlignment TextAlign { get; set; } = ContentAlignment.MiddleLeft;

        public virtual string Text
        {
            get { return m_Text; }
            set
            {
                m_Text = value ?? string.Empty;
                UpdateParent(this);
            }
        }

        /// <summary>
        /// The area the text is drawn in: the bounds less a pixel on each side.
        /// </summary>
        public RectangleF TextBounds
        {
            get
            {
                Rectangle r = Bounds;
                r.Inflate(-1, -1);
                return r;
            }
        }

        public override void Paint(Graphics g)
        {
            OnPaint(new PaintEventArgs(g, Bounds));
            base.Paint(g);
        }

        /// <summary>
        /// Paints the back and the text; subclasses (LTRTLabel) draw their value after it.
        /// </summary>
        public virtual void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Control host = HostControl;
            Font font = Font ?? (host != null ? host.Font : Control.DefaultFont);
            if (!BackColor.IsEmpty)
            {
                using (Brush b = new SolidBrush(BackColor))
                    g.FillRectangle(b, Bounds);
            }
            Color fore = !ForeColor.IsEmpty ? ForeColor : (host != null ? host.ForeColor : SystemColors.ControlText);
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            if (TextAlign == ContentAlignment.MiddleRight || TextAlign == ContentAlignment.TopRight || TextAlign == ContentAlignment.BottomRight)
                flags |= TextFormatFlags.Right;
            else if (TextAlign == ContentAlignment.MiddleCenter || TextAlign == ContentAlignment.TopCenter || TextAlign == ContentAlignment.BottomCenter)
                flags |= TextFormatFlags.HorizontalCenter;
            TextRenderer.DrawText(g, m_Text, font, Rectangle.Round(TextBounds), fore, flags);
        }
    }

    /// <summary>
    /// A real control that hosts lightweight controls at their bounds.
    /// </summary>
    public class LTPanel : Panel, ILTControl
    {
        private readonly LTControlsCollection m_LTControls;

        public LTPanel()
        {
            m_LTControls = new LTControlsCollection(this);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        string ILTControl.Name
        {
            get { return Name; }
        }

        public ContentAlignment Alignment { get; set; }
        public ILTControl LTParent { get; set; }

        public LTControlsCollection LTControls
        {
            get { return m_LTControls; }
        }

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
                // a child that is a real control (a panel within the panel) paints itself
                if (c.Visible && !(c is Control))
                    c.Paint(g);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            ((ILTControl)this).Paint(e.Graphics);
        }
    }
}
