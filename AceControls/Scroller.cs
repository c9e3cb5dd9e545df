/*
 * Draws ticker items into an off-screen buffer that is larger than the parent control by
 * MaxStringWidth or MaxStringHeight, and slides that buffer's pixels to animate them. Each
 * OnRenderingTimer call does one of two things. When no scroll is running, it pulls items after
 * m_LastRenderedId from the TickerList into m_RenderList and draws them one after another at
 * m_StartingPoint. When a scroll is running, it shifts the pixels by a speed chosen from the
 * backlog and the age of waiting items. An item that reaches past the control edge starts a scroll
 * of the overhang, which blocks further drawing until those pixels are used up. Resizing, or
 * changing the direction or orientation, reallocates and clears the buffer and lays the fully
 * visible items out again from the origin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Lanralin.Windows;
using Lanralin.Core;

/*
 * Scrolling
 *  direction horizontal
 *     0           1           2           3         
 *                                          4         
 *     <   item    <   item    <   item    <   item  
 *  
 *  direction vertival
 *      <
 * */

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The fetch position, pending list and scroll state are shared between the timer path and
    /// ClearRenderList. Access to m_RenderList is serialized with lock(this).
    /// </summary>
    public class Scroller
    {
        /// <summary>
        /// Allocates m_BufferedGraphics. OnResize sets its MaximumBuffer to fit the buffer that
        /// CreateBuffer will ask for.
        /// </summary>
        private BufferedGraphicsContext m_BufferedContext;
        /// <summary>
        /// Stays null until the first CreateBuffer call, which happens in Redraw. It is replaced on
        /// every Redraw.
        /// </summary>
        private BufferedGraphics m_BufferedGraphics;
        /// <summary>
        /// Vertical gap between the From line and the Title line of a text item. It is used both
        /// when measuring and when drawing.
        /// </summary>
        private const int m_TextInterlineSpacing = 8;
        /// <summary>
        /// Raster operation passed to every BitBlt in DoScroll.
        /// </summary>
        private const int SourceCopy = 0x00CC0020;

        //control data
        private TickerList m_TickerList;          //pointer to buffer
        /// <summary>
        /// Id from which the next fetch starts. Each drawn item sets it to its own Id + 1, and
        /// ClearRenderList moves it to the list's LastItemId.
        /// </summary>
        private int m_LastRenderedId;
        /// <summary>
        /// Source of size, back color, draw styles, the field list and the speed and overflow
        /// thresholds.
        /// </summary>
        private AceTicker m_ParentControl;

        //canvas map parameters
        private int m_BufferOffsetX;
        /// <summary>
        /// Origin of the buffer rectangle. The spare strip lies on the side new items enter from:
        /// for Left it is past the right or bottom edge (offset 0), and for Right it is before the
        /// left or top edge (offset −MaxStringWidth or −MaxStringHeight).
        /// </summary>
        private int m_BufferOffsetY;
        private ScrollerDirection m_ScrollDirection;
        private ScrollerOrientation m_ScrollerOrientation;
        private ScrollerAlignment m_ScrollerAlignment = ScrollerAlignment.Stairs;

        //drawing parameters
        private Color m_BackColor = Color.Black;
        /// <summary>
        /// Extra buffer width beyond the control, and the cap on a measured item width.
        /// </summary>
        private int m_MaxStringWidth = 200;
        /// <summary>
        /// Extra buffer height beyond the control, and the cap on a measured item height in
        /// vertical mode.
        /// </summary>
        private int m_MaxStringHeight = 300;
        /// <summary>
        /// Distance along the scroll axis at which the next item is drawn, counted from the leading
        /// edge. In Right direction the drawing code mirrors it from the far edge. In vertical mode
        /// X is overwritten with the centered column.
        /// </summary>
        private Point m_StartingPoint;
        /// <summary>
        /// Items drawn so far, kept with their buffer locations for hit testing, for shifting
        /// during scrolls and for re-layout in Redraw. It holds at most m_MaxDisplayItems entries.
        /// </summary>
        private List<TickerItemBase> m_DisplayList;
        /// <summary>
        /// Items fetched but not yet drawn. A null or empty list triggers a new fetch on the next
        /// tick.
        /// </summary>
        private List<TickerItemBase> m_RenderList;
        /// <summary>
        /// While true, both item renderers return at once and every timer tick goes to DoScroll
        /// instead.
        /// </summary>
        private bool m_InScroll;
        /// <summary>
        /// Pixels moved per scroll tick. AdjustScrollSpeed sets it to 1, to (max + 1) / 2 or to
        /// max.
        /// </summary>
        private int m_ScrollSpeed = 1;
        private int m_MaxScrollSpeed = 3;
        /// <summary>
        /// Pixels of the current scroll still to be moved.
        /// </summary>
        private int m_ScrollPixels;
        private Point m_Scrolled = Point.Empty;
        //init
        public Scroller(AceTicker parentControl, TickerList tlist)
        {
            // No buffer is allocated here. The first Redraw, triggered by a size change or a
            // direction or orientation change, creates it.
            m_ParentControl = parentControl;
            m_DisplayList = new List<TickerItemBase>();
            m_TickerList = tlist;

            m_BufferedContext = new BufferedGraphicsContext();
            m_ParentControl.SizeChanged += new EventHandler(ParentControl_SizeChanged);
            m_ParentControl.BackColorChanged += new EventHandler(ParentControl_BackColorChanged);
        }

        /// <summary>
        /// Clears the whole buffer to the new color without drawing the items again or presenting
        /// the result. Calls with an unchanged color are ignored.
        /// </summary>
        private void ParentControl_BackColorChanged(object sender, EventArgs e)
        {
            if (m_BackColor == m_ParentControl.BackColor)
                return;
            m_BackColor = m_ParentControl.BackColor;
            this.EraseBuffer();
        }

        private void ParentControl_SizeChanged(object sender, EventArgs e)
        {
            OnResize();
        }

        /// <summary>
        /// Disposes the previous buffer before allocating a new one. With a 400×100 control and
        /// default limits, Left gets the rectangle (0,0,600,400) and Right gets (−200,0,600,400).
        /// </summary>
        private void CreateBuffer()
        {
            if (m_BufferedGraphics != null)
            {
                m_BufferedGraphics.Dispose();
                m_BufferedGraphics = null;
            }
            m_BufferedGraphics = m_BufferedContext.Allocate(m_ParentControl.CreateGraphics(), new Rectangle(m_BufferOffsetX, m_BufferOffsetY, m_ParentControl.Width + MaxStringWidth, m_ParentControl.Height + MaxStringHeight));
        }

        /// <summary>
        /// The setter recomputes the buffer offsets before Redraw, because Redraw reallocates the
        /// buffer at those offsets.
        /// </summary>
        internal ScrollerDirection ScrollerDirection
        {
            get
            {
                return m_ScrollDirection;
            }
            set
            {
                if (m_ScrollDirection == value)
                    return;
                SetScrollerDirection(value);
                this.Redraw();
            }
        }

        /// <summary>
        /// The offsets depend on both orientation and direction. Horizontal Right moves X to
        /// −MaxStringWidth, and vertical Right moves Y to −MaxStringHeight. The other axis is reset
        /// to 0.
        /// </summary>
        private void SetScrollerDirection(ScrollerDirection v)
        {
            m_ScrollDirection = v;
            if (this.ScrollerOrientation == ScrollerOrientation.Horizontal)
            {
                m_BufferOffsetY = 0;
                if (m_ScrollDirection == ScrollerDirection.Left)
                    m_BufferOffsetX = 0;
                else
                    m_BufferOffsetX = -MaxStringWidth;
            }
            else
            {
                m_BufferOffsetX = 0;
                if (m_ScrollDirection == ScrollerDirection.Left)
                    m_BufferOffsetY = 0;
                else
                    m_BufferOffsetY = -MaxStringHeight;
            }
        }

        /// <summary>
        /// The setter reapplies the current direction because the offset axis changes with
        /// orientation.
        /// </summary>
        internal ScrollerOrientation ScrollerOrientation
        {
            get
            {
                return m_ScrollerOrientation;
            }
            set
            {
                if (m_ScrollerOrientation == value)
                    return;
                m_ScrollerOrientation = value;
                SetScrollerDirection(m_ScrollDirection);
                this.Redraw();
            }
        }

        /// <summary>
        /// No redraw happens here. The new alignment affects measuring and drawing only for items
        /// rendered afterwards.
        /// </summary>
        internal ScrollerAlignment ScrollerAlignment
        {
            get
            {
                return m_ScrollerAlignment;
            }
            set
            {
                m_ScrollerAlignment = value;
            }
        }

        internal BufferedGraphics BufferedGraphics
        {
            get
            {
                return m_BufferedGraphics;
            }
        }

        /// <summary>
        /// MaximumBuffer is one pixel larger in each dimension than the buffer CreateBuffer
        /// requests. This lets BufferedGraphicsContext allocate from its own buffer instead of a
        /// temporary one. Redraw then rebuilds the buffer at the new size.
        /// </summary>
        private void OnResize()
        {
            m_BufferedContext.MaximumBuffer = new Size(m_ParentControl.Width + MaxStringWidth + 1, m_ParentControl.Height + MaxStringHeight + 1);
            Redraw();
        }

        /// <summary>
        /// Does nothing until the first buffer exists.
        /// </summary>
        internal void EraseBuffer()
        {
            if (m_BufferedGraphics == null)
                return;
            m_BufferedGraphics.Graphics.Clear(m_BackColor);
        }

        /// <summary>
        /// Changing the width limit takes effect on the next CreateBuffer and measurement. The
        /// Right-direction offset changes only after SetScrollerDirection runs again.
        /// </summary>
        internal int MaxStringWidth
        {
            get
            {
                return m_MaxStringWidth;
            }
            set
            {
                m_MaxStringWidth = value;
            }
        }

        internal int MaxStringHeight
        {
            get
            {
                return m_MaxStringHeight;
            }
            set
            {
                m_MaxStringHeight = value;
            }
        }

        /// <summary>
        /// Drops the pending items and moves the fetch position to the list's LastItemId, so the
        /// next fetch starts from there instead of from the old position.
        /// </summary>
        internal void ClearRenderList()
        {
            lock (this)
            {
                m_RenderList = null;
                m_LastRenderedId = m_TickerList.LastItemId;
            }
        }

        /// <summary>
        /// Only forgets the tracked items. Their pixels stay in the buffer until it is erased or
        /// scrolled over.
        /// </summary>
        internal void ClearDisplayList()
        {
            m_DisplayList.Clear();
        }

        /// <summary>
        /// Each tick either draws or scrolls, never both. A tick does nothing if no TickerList was
        /// given.
        /// </summary>
        internal void OnRenderingTimer()
        {
            if (m_TickerList == null)
                return;
            // The pending list is refilled only when it is empty. Items left over when a scroll
            // started are drawn first on a later tick.
            if (!m_InScroll)
                lock (this)
                {
                    if (m_RenderList == null || m_RenderList.Count == 0)
                    {
                        m_RenderList = m_TickerList.GetListFrom(m_LastRenderedId);
                    }
                    DoRender(m_RenderList);
                }
            else
                DoScroll();
        }

        /// <summary>
        /// Values below 1 are raised to 1, so a scroll always advances at least one pixel per tick.
        /// </summary>
        internal int MaxScrollSpeed
        {
            get
            {
                return m_MaxScrollSpeed;
            }
            set
            {
                m_MaxScrollSpeed = value;
                if (m_MaxScrollSpeed < 1)
                    m_MaxScrollSpeed = 1;
            }
        }

        /// <summary>
        /// Reallocates and clears the buffer and cancels any running scroll. It then lays out the
        /// kept items again from the origin in their old order. This layout can itself start a new
        /// scroll if the items no longer fit.
        /// </summary>
        internal void Redraw()
        {
            CreateBuffer();
            EraseBuffer();
            m_InScroll = false;
            //copy only completely displayed items
            List<TickerItemBase> to_add = new List<TickerItemBase>(m_DisplayList.Count);
            foreach (TickerItemBase t in m_DisplayList)
            {
                // Only items whose recorded X and Y are both non-negative are kept. Items partly
                // scrolled out toward negative coordinates are dropped from the display list.
                if (t.Location.X >= 0 && t.Location.Y >= 0)
                    to_add.Add(t);
            }
            m_StartingPoint.X = 0;
            m_StartingPoint.Y = 0;
            m_DisplayList.Clear();
            DoRender(to_add);
        }

        /// <summary>
        /// From here on, OnRenderingTimer calls DoScroll until dx pixels have been moved.
        /// </summary>
        private void StartScroll(int dx)
        {
            m_ScrollPixels = dx;
            m_InScroll = true;
        }

        /// <summary>
        /// Moves every tracked location by the same delta as the pixels. This keeps GetHitItem and
        /// the visibility tests aligned with what is on screen.
        /// </summary>
        private void UpdateDisplayList(int x, int y)
        {
            foreach (TickerItemBase t in m_DisplayList)
            {
                int xx = t.Location.X + x;
                int yy = t.Location.Y + y;
                t.Location = new Point(xx, yy);
            }
        }

        /// <summary>
        /// Gives the block DoScroll copies. Vertical mode uses the widest item plus 60 and the
        /// control height. Horizontal mode uses the right edge of the last item (plus the control
        /// width for Right) and its Y plus the tallest item plus 10. For example, a last item at
        /// X=350 with width 120 gives a width of 470. An empty list gives 0×0.
        /// </summary>
        private Size GetDisplayListSize()
        {
            Size ret = new Size(0, 0);
            if (m_DisplayList.Count == 0)
                return ret;
            int maxW = 0, maxH = 0;
            if (this.ScrollerOrientation == ScrollerOrientation.Vertical)
            {
                foreach (TickerItemBase t in m_DisplayList)
                {
                    if (t.Size.Width > maxW)
                        maxW = t.Size.Width;
                }
                ret.Width = maxW + 60;
                ret.Height = m_ParentControl.Height;
            }
            else
            {
                TickerItemBase t = m_DisplayList[m_DisplayList.Count - 1];
                int x = t.Location.X;
                int y = t.Location.Y;
                if (this.ScrollerDirection == Ace.UI.ScrollerDirection.Right)
                    x = m_ParentControl.Width + x;
                ret.Width = x + t.Size.Width;
                foreach (TickerItemBase tt in m_DisplayList)
                {
                    if (tt.Size.Height > maxH)
                        maxH = tt.Size.Height;
                }
                ret.Height = y + maxH + 10;
            }
            return ret;
        }

        /// <summary>
        /// Tests against buffer-relative Location and Size values and returns the first match in
        /// display order. Returns null if no item contains the point.
        /// </summary>
        internal TickerItemBase GetHitItem(Point p)
        {
            foreach (TickerItemBase t in m_DisplayList)
            {
                Rectangle rect = new Rectangle(t.Location, t.Size);
                if (rect.Contains(p))
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Each tick moves min(speed, remaining) pixels. With 5 pixels left and speed 3, it moves 3
        /// and then 2. The next tick finds 0 remaining, clears m_InScroll, and lets rendering
        /// resume on the tick after that.
        /// </summary>
        private void DoScroll()
        {
            if (m_ScrollPixels <= 0)
            {
                //end of scroll
                m_ScrollPixels = 0;
                m_InScroll = false;
                return;
            }
            // The speed is recomputed on every scroll tick, so a growing or shrinking backlog
            // changes the pace in the middle of a scroll.
            AdjustScrollSpeed();
            int speed = m_ScrollSpeed < m_ScrollPixels ? m_ScrollSpeed : m_ScrollPixels; 
            m_ScrollPixels -= speed;
            // The buffer's Graphics cannot be used for drawing while this device context is held.
            // It is released before Render presents the buffer.
            IntPtr hdc = m_BufferedGraphics.Graphics.GetHdc();
            int aldy = 0, alx = 0;
            Size siz = GetDisplayListSize();
            if (this.ScrollerOrientation == ScrollerOrientation.Horizontal)
            {
                if (this.ScrollerDirection == Ace.UI.ScrollerDirection.Left)
                {
                    // Copies the block from x=speed to x=0, which moves the content left by speed
                    // pixels. The tracked locations are moved the same way.
                    Win32.BitBlt(hdc, 0, 0, siz.Width, siz.Height, hdc, speed, 0, SourceCopy);
                    alx -= speed;
                }
                else
                {
                    // Copies from x=0 to x=speed, which moves the content right. The width is
                    // Width − m_BufferOffsetX, which equals Width + MaxStringWidth in this
                    // direction.
                    Win32.BitBlt(hdc, speed, 0, m_ParentControl.Width - m_BufferOffsetX, siz.Height, hdc, 0, 0, SourceCopy);
                    alx += speed;
                }
            }
            else
            {
                if (this.ScrollerDirection == Ace.UI.ScrollerDirection.Left)
                {
                    // Moves the content up by speed pixels. The height covers the control plus the
                    // spare strip, and the width runs from 0 to the centered column plus the
                    // display-list width.
                    Win32.BitBlt(hdc, 0, 0, m_StartingPoint.X + siz.Width, m_ParentControl.Height + MaxStringHeight, hdc, 0, speed, SourceCopy);
                    aldy -= speed;
                }
                else
                {
                    // Moves the content down by speed pixels into the area below the copied
                    // block's top.
                    Win32.BitBlt(hdc, 0, speed, m_StartingPoint.X + siz.Width, m_ParentControl.Height + MaxStringHeight, hdc, 0, 0, SourceCopy);
                    aldy += speed;
                }
            }
            UpdateDisplayList(alx, aldy);
            m_BufferedGraphics.Graphics.ReleaseHdc(hdc);
            m_BufferedGraphics.Render();
        }

        /// <summary>
        /// A missing value becomes an empty string. Callers then draw or measure it without null
        /// checks.
        /// </summary>
        private string GetValueString(FieldInfo col, TickerItem t)
        {
            string str = t.Value(col.FullSymbol);
            str = str == null ? string.Empty : str;
            return str;
        }

        /// <summary>
        /// The width is the wider of From and Title, each wrapped at MaxStringWidth. The height is
        /// From + 8 + Title + 10. A width that reaches the limit is set to MaxStringWidth − 2. For
        /// example, From at 150×16 and Title at 200×18 give 198×52.
        /// </summary>
        private SizeF GetMaxTextDisplaySize(Graphics g, TextTickerItem ti)
        {
            float width = 0, height = 0;
            StringFormat strf = StringFormat.GenericTypographic;
            strf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            //from
            SizeF siz = g.MeasureString(ti.From, this.FromTextDrawStyle.Font, this.MaxStringWidth, strf);
            if (width < siz.Width)
                width = siz.Width;
            height = siz.Height + m_TextInterlineSpacing;
            //title
            siz = g.MeasureString(ti.Title, this.TitleTextDrawStyle.Font, this.MaxStringWidth, strf);
            if (width < siz.Width)
                width = siz.Width;
            height = height + siz.Height + 10;
            if (width >= this.MaxStringWidth)
                width = this.MaxStringWidth - 2;
            return new SizeF(width, height);
        }

        /// <summary>
        /// Measures the name line plus each field line, with 3 extra per line and 7 at the end.
        /// Horizontal lines carry a space prefix that grows by four spaces per field (4, 8, 12, …),
        /// so later lines measure wider. PageUpDown drops the prefix, and an empty value is
        /// measured as "-".
        /// </summary>
        private SizeF GetMaxDisplaySize(Graphics g, TickerItem ti)
        {
            //1. measure
            float width = 0, height = 0;
            StringFormat strf = StringFormat.GenericTypographic;
            strf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            string aldy = "  ";
            if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                aldy = "    ";
            SizeF siz = g.MeasureString(ti.Name, this.TitleDrawStyle.Font, this.MaxStringWidth, strf);
            if (width < siz.Width)
                width = siz.Width;
            height = siz.Height + 3;
            foreach (FieldInfo c in m_ParentControl.FieldInfoList)
            {
                string s = GetValueString(c, ti);
                DrawStyle ds = m_ParentControl.GetDrawStyle("", c, ti.Stance(c.FullSymbol));
                if (m_ScrollerAlignment == ScrollerAlignment.PageUpDown)
                    aldy = string.Empty;
                if (s == string.Empty)
                    s = "-";
                siz = g.MeasureString(aldy + s, ds.Font, this.MaxStringWidth, strf);
                if (width < siz.Width)
                    width = siz.Width;
                height += siz.Height + 3;
                if (this.ScrollerOrientation == ScrollerOrientation.Horizontal)
                    aldy += "    ";
            }
            height += 7;
            return new SizeF(width, height);
        }

        /// <summary>
        /// Looked up from the parent on every access, so style changes in the parent apply on the
        /// next draw.
        /// </summary>
        public DrawStyle FromTextDrawStyle
        {
            get
            {
                return m_ParentControl.GetDrawStyle("MsgHeader");
            }
        }

        public DrawStyle TitleTextDrawStyle
        {
            get
            {
                return m_ParentControl.GetDrawStyle("MsgCaption");
            }
        }
        public DrawStyle TitleDrawStyle
        {
            get
            {
                return m_ParentControl.GetDrawStyle("ItemName");
            }
        }

        /// <summary>
        /// Any item that is not a TickerItem goes to the text renderer.
        /// </summary>
        private void DoRender(TickerItemBase ti)
        {
            if (ti is TickerItem)
                DoRenderTickerItem(ti as TickerItem);
            else
                DoRenderTextItem(ti as TextTickerItem);
        }

        /// <summary>
        /// Registers the item for tracking, then measures and places it. It paints a background
        /// strip in horizontal mode, draws From and Title, and records the item's box. Finally it
        /// either advances m_StartingPoint or starts a scroll of the overhang.
        /// </summary>
        private void DoRenderTextItem(TextTickerItem ti)
        {
            if (m_InScroll)
                return;

            AddToDisplayList(ti);

            PointF p;
            Graphics g = m_BufferedGraphics.Graphics;

            //measure first
            SizeF siz = GetMaxTextDisplaySize(g, ti);

            int wid = 0;
            int sw = 0;

            //Vertical direction
            //solid background
            StringFormat strf;
            if (ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
            {
                //set position
                if (this.ScrollerDirection == ScrollerDirection.Left)
                    p = new PointF(m_StartingPoint.X, m_StartingPoint.Y);
                else
                    p = new PointF(m_ParentControl.Width - m_StartingPoint.X, m_StartingPoint.Y);
                //set width
                wid = (int)(siz.Width + 50);    // + margin
                // The width is the measured width plus a margin of 50, capped at MaxStringWidth.
                // The overhang sw is how far the item would reach past the control edge.
                if (wid > this.MaxStringWidth)
                    wid = this.MaxStringWidth;
                // With a width of 400, m_StartingPoint.X of 300 and wid of 180, sw is 80. That
                // scroll moves the content back by 80 pixels, and the next item then starts at
                // 400. Because the next item starts at the control edge, it overhangs by its full
                // width.
                sw = m_StartingPoint.X + wid - m_ParentControl.Width;
            }
            else
            {
                // In vertical mode the step along the axis is the height, capped at
                // MaxStringHeight.
                if (siz.Height > MaxStringHeight)
                    siz.Height = MaxStringHeight;
                wid = (int)siz.Height;
                sw = m_StartingPoint.Y + wid - m_ParentControl.Height;
                //centralize horizontal position
                int px = (int)(m_ParentControl.Width - siz.Width) / 2;
                // Centers the item horizontally. A width of 400 and an item width of 150 give
                // px=125. Items wider than the control start at 0.
                if (px < 0)
                    px = 0;
                m_StartingPoint.X = px;

                if (this.ScrollerDirection == ScrollerDirection.Left)
                    p = new PointF(m_StartingPoint.X, m_StartingPoint.Y);
                else
                    p = new PointF(m_StartingPoint.X, m_ParentControl.Height - m_StartingPoint.Y);
            }
            strf = new StringFormat(StringFormat.GenericTypographic); // a copy: Mono's text boxes draw with the shared one
            strf.LineAlignment = StringAlignment.Near;
            strf.Alignment = StringAlignment.Near;
            // Inset of the text rectangle from the item edge. It becomes −4 when the text runs
            // right to left, and both sides are shrunk by its absolute value.
            int aldy = 4;
            if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
            {
                int px = m_StartingPoint.X;
                if (this.ScrollerDirection == ScrollerDirection.Left)
                {
                    strf.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                }
                else
                {
                    strf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                    // In Right direction the item grows leftward from p.X, so the strip starts
                    // siz.Width before it. A width of 400, a starting X of 100 and an item width
                    // of 150 give a strip from 150 to 300.
                    px = m_ParentControl.Width - (int)(m_StartingPoint.X + siz.Width);
                    aldy = -4;
                }
                using (Brush b = new SolidBrush(m_BackColor))
                {
                    // Paints the full control height so that leftover pixels in this column are
                    // covered before the text is drawn.
                    g.FillRectangle(b, px, 0, siz.Width, m_ParentControl.Height);
                }
            }
            else
            {
                strf.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                if (this.ScrollerDirection == Ace.UI.ScrollerDirection.Right)
                    p.Y -= siz.Height;
            }

            RectangleF r = new RectangleF(p.X + aldy,
                p.Y, siz.Width - 2 * Math.Abs(aldy), FromTextDrawStyle.Font.Height);
            StringFormatFlags tsf = strf.FormatFlags;
            StringAlignment tsa = strf.Alignment;
            // From is right-aligned in every case. Far in left-to-right text means right, and Near
            // with DirectionRightToLeft also means right.
            if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
            {
                if (this.ScrollerDirection == Ace.UI.ScrollerDirection.Left)
                    strf.Alignment = StringAlignment.Far;
                else
                    strf.Alignment = StringAlignment.Near;
            }
            else
                strf.Alignment = StringAlignment.Far;

            PointF np = new PointF(p.X, p.Y);
            AceSkinManager.DrawTextWithStyle(g, ti.From, r, FromTextDrawStyle, strf);
            // The alignment is restored before the Title is drawn. The right-to-left test below
            // then sees the flags as set for the direction. Such items are stored with their left
            // edge at p.X − siz.Width, so Location is always the top-left corner.
            strf.FormatFlags = tsf;
            strf.Alignment = tsa;
            //set item location and size(for later selection)
            if ((strf.FormatFlags & StringFormatFlags.DirectionRightToLeft) == StringFormatFlags.DirectionRightToLeft)
                ti.Location = new Point((int)(p.X - siz.Width), (int)(p.Y));    //rtl direction
            else
                ti.Location = new Point((int)p.X, (int)(p.Y));
            ti.Size = new Size((int)siz.Width, (int)siz.Height);

            // Moves down past the From line and the interline gap to the Title line.
            p.Y += FromTextDrawStyle.Font.Height + m_TextInterlineSpacing;

            string str = ti.Title;
            DrawStyle ds = TitleTextDrawStyle;
            r = new RectangleF(p.X + aldy, p.Y, 
                siz.Width - 2 * Math.Abs(aldy), TitleTextDrawStyle.Font.Height);
            AceSkinManager.DrawTextWithStyle(g, str, r, ds, strf);
            p.Y += ds.Font.Height + 3;
            //2. prepare to new scroll
            m_LastRenderedId = ti.Id + 1;   //next to render
            // An overhanging item is still drawn in full into the spare strip. The scroll then
            // brings it into view. The next item is set to start exactly at the control edge, in
            // the strip.
            if (sw > 0)
            {
                this.StartScroll(sw);
                //start at pos outside margin
                if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                    m_StartingPoint.X = m_ParentControl.Width;
                else
                    m_StartingPoint.Y = m_ParentControl.Height;
            }
            else
            {
                // Without overhang, the next item starts directly after this one along the scroll
                // axis.
                if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                    m_StartingPoint.X = m_StartingPoint.X + wid;
                else
                    m_StartingPoint.Y = m_StartingPoint.Y + wid;
            }
        }

        /// <summary>
        /// Same flow as the text renderer, except for three differences. The margin is 30 instead
        /// of 50. The first line is the item name. Each field value is drawn on its own line,
        /// indented in a staircase pattern when Stairs alignment is used.
        /// </summary>
        private void DoRenderTickerItem(TickerItem ti)
        {
            if (m_InScroll)
                return;

            AddToDisplayList(ti);

            PointF p;
            Graphics g = m_BufferedGraphics.Graphics;

            //measure first
            SizeF siz = GetMaxDisplaySize(g, ti);

            int wid = 0;
            int sw = 0;

            //Vertical direction
            //solid background
            StringFormat strf;
            if (ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
            {
                //set position
                if (this.ScrollerDirection == ScrollerDirection.Left)
                    p = new PointF(m_StartingPoint.X, m_StartingPoint.Y);
                else
                    p = new PointF(m_ParentControl.Width - m_StartingPoint.X, m_StartingPoint.Y);
                //set width
                siz.Width += 30;    // + margin
                // Caps the width after the margin is added. For example, a measured width of 190
                // becomes 220 and is then cut to 200.
                if (siz.Width > this.MaxStringWidth)
                    siz.Width = this.MaxStringWidth;
                wid = (int)siz.Width;
                sw = m_StartingPoint.X + wid - m_ParentControl.Width;
            }
            else
            {
                if (siz.Height > MaxStringHeight)
                    siz.Height = MaxStringHeight;
                wid = (int)siz.Height;
                sw = m_StartingPoint.Y + wid - m_ParentControl.Height;
                //centralize horizontal position
                int px = (int)(m_ParentControl.Width - siz.Width) / 2;
                if (px < 0)
                    px = 0;
                m_StartingPoint.X = px;

                if (this.ScrollerDirection == ScrollerDirection.Left)
                    p = new PointF(m_StartingPoint.X, m_StartingPoint.Y);
                else
                    p = new PointF(m_StartingPoint.X, m_ParentControl.Height - m_StartingPoint.Y);
            }
            strf = new StringFormat(StringFormat.GenericTypographic); // a copy: Mono's text boxes draw with the shared one
            strf.LineAlignment = StringAlignment.Near;
            strf.Alignment = StringAlignment.Near;
            string aldy = "  ";
            if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
            {
                aldy = "    ";
                if (this.ScrollerDirection == ScrollerDirection.Left)
                {
                    strf.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                }
                else
                {
                    strf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                }
            }
            else
            {
                strf.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                if (this.ScrollerDirection == Ace.UI.ScrollerDirection.Right)
                    p.Y -= siz.Height;
            }
            // The name box spans the item width and one line of the title font, and starts at the
            // item's reference point.
            RectangleF r = new RectangleF(p.X, p.Y, siz.Width, TitleDrawStyle.Font.Height);
            StringFormatFlags tsf = strf.FormatFlags;
            StringAlignment tsa = strf.Alignment;
            if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
            {
                int px = m_StartingPoint.X;
                if (this.ScrollerDirection == ScrollerDirection.Left)
                {
                    strf.Alignment = StringAlignment.Far;
                }
                else
                {
                    px = m_ParentControl.Width - (int)(m_StartingPoint.X + siz.Width);
                    strf.Alignment = StringAlignment.Near;
                }
                using (Brush b = new SolidBrush(m_BackColor))
                {
                    // Unlike the text renderer, the strip starts at m_StartingPoint.Y instead of
                    // 0.
                    g.FillRectangle(b, px, m_StartingPoint.Y, siz.Width, m_ParentControl.Height);
                }
            }
            else
            {
                strf.Alignment = StringAlignment.Far;
            }
            // Right-to-left is forced for the name only. With it, Far places the name on the left
            // (horizontal Left and vertical) and Near places it on the right (horizontal Right).
            strf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;

            PointF np = new PointF(p.X, p.Y);
            AceSkinManager.DrawTextWithStyle(g, ti.Name, r, TitleDrawStyle, strf);
            // After restoring, right-to-left remains set only in horizontal Right. That drives the
            // location calculation and the sign of the indent below.
            strf.FormatFlags = tsf;
            strf.Alignment = tsa;
            //set item location and size(for later selection)
            if ((strf.FormatFlags & StringFormatFlags.DirectionRightToLeft) == StringFormatFlags.DirectionRightToLeft)
                ti.Location = new Point((int)(p.X - siz.Width), (int)(p.Y));    //rtl direction
            else
                ti.Location = new Point((int)p.X, (int)(p.Y));
            // The stored size is the measured whole-item size, not the name line.
            ti.Size = new Size((int)siz.Width, (int)siz.Height);
            p.Y += TitleDrawStyle.Font.Height;
            PointF pn = new PointF(p.X, p.Y);
            //and values
            int doneM = 1;
            // In right-to-left layout the indent is subtracted from X, so the staircase grows
            // leftward.
            if ((strf.FormatFlags & StringFormatFlags.DirectionRightToLeft) == StringFormatFlags.DirectionRightToLeft)
                doneM = -1;
            foreach (FieldInfo c in m_ParentControl.FieldInfoList)
            {
                // The name field is skipped because it was already drawn as the heading line.
                if (c.Symbol == "name")
                    continue;
                string t = GetValueString(c, ti);
                // The debug field shows the current time of drawing instead of its stored value.
                if (c.Symbol == AceTicker.DebugOutSymbol)
                {
                    t = String.Format("O@{0}", DateTime.Now.ToString("HH:mm:ss"));
                }
                DrawStyle ds = m_ParentControl.GetDrawStyle("", c, ti.Stance(c.FullSymbol));
                // A field without a draw style is skipped completely. It draws no line, adds no
                // vertical advance and does not grow the indent.
                if (ds != null)
                {
                    SizeF sizt;
                    sizt = new SizeF(0, 0);
                    // With Stairs, the indent is the measured width of the prefix in this field's
                    // font. In horizontal mode the first field is offset by four spaces, the next
                    // by eight, and so on.
                    if (m_ScrollerAlignment == ScrollerAlignment.Stairs)
                    {
                        sizt = g.MeasureString(aldy, ds.Font);
                    }
                    pn.X = p.X + doneM * sizt.Width;
                    // PageUpDown in vertical mode centers each value within the control width
                    // instead of indenting it.
                    if (m_ScrollerAlignment == ScrollerAlignment.PageUpDown)
                        if (m_ScrollerOrientation == ScrollerOrientation.Vertical)
                        {
                            sizt = g.MeasureString(t, ds.Font);
                            pn.X = (m_ParentControl.Width - sizt.Width) / 2;
                        }
                    // A fresh format is built for each field. Horizontal mode drops right-to-left
                    // for values and uses Far in Right direction and Near in Left direction.
                    StringFormat sf = new StringFormat();
                    sf.FormatFlags = strf.FormatFlags;
                    sf.Alignment = strf.Alignment;
                    if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                    {
                        if (this.ScrollerDirection == ScrollerDirection.Right)
                        {
                            sf.Alignment = StringAlignment.Far;
                            sf.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                        }
                        else
                        {
                            sf.Alignment = StringAlignment.Near;
                            sf.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                        }
                    }
                    AceSkinManager.DrawTextWithStyle(g, t, pn, ds, sf);
                    // Each line advances by its own font height plus 3, matching the measurement
                    // in GetMaxDisplaySize.
                    p.Y += (ds.Font.Height + 3);
                    pn.Y = p.Y;
                    if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                    {
                        aldy = aldy + "    ";
                    }
                }

            }
            p.Y += 7;
            //2. prepare to new scroll
            m_LastRenderedId = ti.Id + 1;   //next to render
            if (sw > 0)
            {
                this.StartScroll(sw);
                //start at pos outside margin
                if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                    m_StartingPoint.X = m_ParentControl.Width;
                else
                    m_StartingPoint.Y = m_ParentControl.Height;
            }
            else
            {
                if (this.ScrollerOrientation == Ace.UI.ScrollerOrientation.Horizontal)
                    m_StartingPoint.X = m_StartingPoint.X + wid;
                else
                    m_StartingPoint.Y = m_StartingPoint.Y + wid;
            }
        }

        /// <summary>
        /// Counts items with non-negative locations, the same test Redraw uses for fully displayed
        /// items.
        /// </summary>
        private int GetDisplayListCount()
        {
            int cnt = 0;
            foreach (TickerItemBase t in m_DisplayList)
            {
                if (t.Location.X >= 0 && t.Location.Y >= 0)
                    cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// Returns the age of the oldest tracked item that has not yet scrolled into view. In Left
        /// direction these items lie at X ≥ Width, and in Right direction at X &lt; 0. Returns zero
        /// when there are none.
        /// </summary>
        private TimeSpan GetDisplayListDelay()
        {
            DateTime first = DateTime.MaxValue;
            foreach (TickerItemBase t in m_DisplayList)
            {
                if (m_ScrollDirection == Ace.UI.ScrollerDirection.Left)
                {
                    if (t.Location.X < m_ParentControl.Width)
                        continue;
                }
                else if (m_ScrollDirection == Ace.UI.ScrollerDirection.Right)
                {
                    if (t.Location.X >= 0)
                        continue;
                }
                if (t.UpdTime < first)
                    first = t.UpdTime;
            }
            if (first == DateTime.MaxValue)
                return TimeSpan.FromTicks(0);
            return DateTime.Now - first;
        }

        /// <summary>
        /// Returns the age of the first pending item whose Id is at least id, in list order.
        /// Returns zero when the list is null or no item matches.
        /// </summary>
        private TimeSpan GetRenderListDelay(int id)
        {
            lock (this)
            {
                if (m_RenderList == null)
                    return TimeSpan.FromTicks(0);
                foreach (TickerItemBase t in m_RenderList)
                {
                    if (t.Id >= id)
                        return DateTime.Now - t.UpdTime;
                }
            }
            return TimeSpan.FromTicks(0);
        }

        /// <summary>
        /// Removes items older than delay seconds from both the source list and the pending list.
        /// Tracked display items are left alone.
        /// </summary>
        private void DeleteDelayedItems(int delay)
        {
            lock (this)
            {
                if (m_TickerList != null)
                    m_TickerList.DeleteDelayedItems(delay);
                if (m_RenderList == null)
                    return;
                DateTime n = DateTime.Now;
                // Stale items are collected first and removed afterwards, because removing while
                // enumerating the list would throw.
                List<TickerItemBase> d = new List<TickerItemBase>();
                foreach (TickerItemBase t in m_RenderList)
                {
                    if ((n - t.UpdTime).TotalSeconds > delay)
                        d.Add(t);
                }
                foreach (TickerItemBase t in d)
                {
                    m_RenderList.Remove(t);
                }
            }
        }

        //sets scroll speed based on overflow criteria
        private void AdjustScrollSpeed()
        {
            //check element count and delay
            int elm_cntbuf = m_TickerList.GetCountFrom(m_LastRenderedId);
            //items waiting in render list
            lock (this)
            {
                // The backlog counts items still waiting in the source list, pending items and
                // tracked items that are fully on screen.
                if (m_RenderList != null)
                    elm_cntbuf += m_RenderList.Count;
            }
            elm_cntbuf += GetDisplayListCount();
            // The delay is the largest of three ages: the source list's delay, items drawn but
            // still off screen, and the first pending item.
            TimeSpan delay = m_TickerList.GetDelayFrom(m_LastRenderedId);
            TimeSpan renderDelay = GetDisplayListDelay();
            if (renderDelay > delay)
                delay = renderDelay;
            renderDelay = GetRenderListDelay(this.m_LastRenderedId);
            if (renderDelay > delay)
                delay = renderDelay;
            //overflow - cut items
            if (delay.TotalSeconds >= m_ParentControl.OverflowBufDelay)
            {
                // Once the delay reaches OverflowBufDelay, items older than that many seconds are
                // discarded to cut the backlog.
                this.DeleteDelayedItems(m_ParentControl.OverflowBufDelay);
            }
            //
            if ((elm_cntbuf >= m_ParentControl.FastBufSize) || delay.TotalSeconds >= m_ParentControl.FastBufDelay)
            {
                // The fast thresholds, by count or by age, jump straight to maximum speed.
                m_ScrollSpeed = m_MaxScrollSpeed;
            }
            else if ((elm_cntbuf >= m_ParentControl.SlowBufSize) || delay.TotalSeconds >= m_ParentControl.SlowBufDelay)
            {
                // The middle tier uses half the maximum, rounded up. A maximum of 3 gives 2, a
                // maximum of 4 gives 2, and a maximum of 1 gives 1.
                m_ScrollSpeed = (m_MaxScrollSpeed + 1) / 2;
            }
            else
                m_ScrollSpeed = 1;
        }

        /// <summary>
        /// Static, so this cap is shared by every Scroller instance.
        /// </summary>
        private static int m_MaxDisplayItems = 100;

        private void AddToDisplayList(TickerItemBase ti)
        {
            if (ti == null)
                return;
            // An item that is already tracked is not added again. Its entry keeps the location it
            // has from the current draw.
            if (m_DisplayList.Contains(ti))
                return;
            m_DisplayList.Add(ti);
            // Past the cap, the oldest entry is dropped. It can then no longer be hit-tested or
            // shifted.
            if (m_DisplayList.Count > m_MaxDisplayItems)
                m_DisplayList.RemoveAt(0);
        }

        /// <summary>
        /// Number of items in the source list from the current fetch position onward. It does not
        /// include pending or drawn items.
        /// </summary>
        internal int WaitingInLine
        {
            get
            {
                return m_TickerList.GetCountFrom(m_LastRenderedId);
            }
        }

        /// <summary>
        /// Used both for the locked m_RenderList and for Redraw's local copy. Drawn items are
        /// removed from whichever list was passed in.
        /// </summary>
        private void DoRender(List<TickerItemBase> render_list)
        {
            if (render_list == null || render_list.Count == 0)
                return;
            // The speed is set before drawing so that a scroll started by this batch begins at the
            // current pace.
            AdjustScrollSpeed();
            //copy to track changes in the list of items, due to queue size modification
            List<TickerItemBase> removeList = new List<TickerItemBase>();
            foreach (TickerItemBase t in render_list)
            {
                // The item that starts a scroll is drawn in full and removed. Any items after it
                // stay in the list for a later tick.
                if (m_InScroll)
                    break;
                DoRender(t);
                removeList.Add(t);
            }
            // Items are removed after the loop because changing the list inside the foreach would
            // throw.
            foreach (TickerItemBase t in removeList)
            {
                render_list.Remove(t);
            }
            // The buffer is presented only if something was drawn.
            if (removeList.Count > 0)
                m_BufferedGraphics.Render();
        }

        /// <summary>
        /// Disposes the buffer before the context that allocated it. Both are set to null, so a
        /// second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_BufferedGraphics != null)
            {
                m_BufferedGraphics.Dispose();
                m_BufferedGraphics = null;
            }
            if (m_BufferedContext != null)
            {
                m_BufferedContext.Dispose();
                m_BufferedContext = null;
            }
        }
    }
}
