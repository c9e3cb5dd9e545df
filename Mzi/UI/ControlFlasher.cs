/*
 * Draws attention to a control by blinking a half-transparent, borderless, topmost form with a
 * coloured frame over it. Flash creates the form at the control's screen position and size. A
 * WinForms timer then switches the form's visibility on each tick until FlashCount ticks have
 * passed, and then disposes it. The constructor takes the colours from the application's Flash
 * draw style, replacing the field defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public class ControlFlasher
    {
        IMziControl m_CallerControl;
        private Color m_FlashColor = Color.Blue;
        private Color m_FlashBackColor = SystemColors.Control;
        private float m_FlashWidth = 8F;
        private int m_FlashInterval = 150;
        private int m_FlashCount = 5;
        private Control m_Control;
        private Pen m_Pen;
        private bool m_RestoreHidenWin;
        private Form m_Form;
        private Size m_NeededSize;


        public ControlFlasher(Control control)
        {
            m_Control = control;
            DrawStyle ds = MziGui.Application.GetDrawStyle("Flash");
            FlashColor = ds.ForeColor;
            FlashBackColor = ds.BackColor;
        }

        public ControlFlasher(IMziControl caller, Control control) : this(control)
        {
            m_CallerControl = caller;
            m_RestoreHidenWin = true;
        }

        public Color FlashColor
        {
            get
            {
                return m_FlashColor;
            }
            set
            {
                m_FlashColor = value;
            }
        }

        public Color FlashBackColor
        {
            get
            {
                return m_FlashBackColor;
            }
            set
            {
                m_FlashBackColor = value;
            }
        }

        public float FlashWidth
        {
            get
            {
                return m_FlashWidth;
            }
            set
            {
                m_FlashWidth = value;
            }
        }

        public int FlashInterval
        {
            get
            {
                return m_FlashInterval;
            }
            set
            {
                // Values under 10 ms are ignored, and the previous interval is kept.
                if (value < 10)
                {
                    return;
                }
                m_FlashInterval = value;
            }
        }

        public int FlashCount
        {
            get
            {
                return m_FlashCount;
            }
            set
            {
                m_FlashCount = value;
            }
        }

        public void Flash()
        {
            // Returns without flashing for a null control or one whose handle is not created yet.
            if (m_Control == null || !m_Control.Created)
            {
                return;
            }

            
            m_Form = new Form();
            m_Form.ShowInTaskbar = false;
            m_Form.FormBorderStyle = FormBorderStyle.None;
            m_Form.StartPosition = FormStartPosition.Manual;
            m_Form.BackColor = FlashBackColor;
            m_Form.Opacity = 0.5;

            // The size is saved so that HandleFormResize can undo any later change to the form's
            // size.
            m_NeededSize = m_Control.Size;
            m_Form.Size = m_NeededSize;

            Point pt = m_Control.PointToScreen(Point.Empty);
            m_Form.Location = pt;

            m_Pen = new Pen(FlashColor, FlashWidth);

            m_Form.Paint += new PaintEventHandler(HandleControlPaint);
            m_Form.TopMost = true;
            m_Form.Resize += new EventHandler(HandleFormResize);

            m_Form.Visible = true;
            m_Form.BringToFront();

            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();

            // The form starts visible, so the first tick hides it. With count 5 and 150 ms, the
            // ticks hide, show, hide, show, then hide and dispose on the fifth, about 750 ms in
            // all.
            bool showFlash = true;
            int count = FlashCount;
            t.Interval = FlashInterval;
            t.Enabled = true;
            t.Tick +=
            delegate(System.Object delegateSender, EventArgs delegateEvent)
            {
                if (showFlash)
                {
                    m_Form.Visible = false;
                }
                else
                {
                    m_Form.Visible = true;
                }
                showFlash = !showFlash;
                // A count of 0 or less still ends the flash on the first tick.
                if (--count <= 0)
                {
                    m_Form.Visible = false;
                    m_Form.Dispose();
                    t.Stop();
                }
            };
            t.Start();

            
        }

        void HandleFormResize(object sender, EventArgs e)
        {
            if (!m_Form.Size.Equals(m_NeededSize))
            {
                m_Form.Size = m_NeededSize;
            }
        }

        /// <summary>
        /// The form's bounds are moved to its own origin, giving a rectangle of the form's size
        /// from (0,0). The frame is drawn with the pen set up in Flash.
        /// </summary>
        void HandleControlPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            Rectangle r = Rectangle.Inflate(m_Form.Bounds, 0,0);
            r.Offset(-m_Form.Left, -m_Form.Top);
            g.DrawRectangle(m_Pen, r);
        }

        /// <summary>
        /// These helpers create a flasher and start it. The caller need not keep the instance,
        /// since the timer's delegate keeps what it needs.
        /// </summary>
        public static void Flash(Control control)
        {
            ControlFlasher flasher = new ControlFlasher(control);
            flasher.Flash();
        }

        public static void Flash(IMziControl caller, Control control)
        {
            ControlFlasher flasher = new ControlFlasher(caller, control);
            flasher.Flash();
        }
    }
}
