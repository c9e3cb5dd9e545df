/*
 * Covers a screen area or a control with a borderless, topmost window that shows a frozen
 * screenshot of that area. Dimmer captures the pixels with GDI calls, optionally turns them gray,
 * and hands the image to a DimForm placed at the same screen point, so the overlay lines up
 * exactly with what it hides. Dimmer keeps a single static reference to the current form, which
 * Start sets and which the form's FormClosed event clears. Stop only closes that form. The
 * FadeToGray and Immediate settings must be set before Start, because Start reads them when it
 * builds the form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Lanralin.Windows;
using Solvelin.Ace.Util;


namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Borderless form that shows its background image. Unless it is created as immediate, it fades
    /// in from almost transparent to opaque after it loads.
    /// </summary>
    class DimForm : Form
    {
        /// <summary>
        /// The timer belongs to this form and lives only as long as the form: OnClosed stops and
        /// disposes it.
        /// </summary>
        private Timer m_Timer = new Timer();

        public DimForm()
            : this(false)
        {
        }

        public DimForm(bool immediate)
        {
            // Double buffering keeps the large background image from flickering while the opacity
            // changes on every tick.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            Text = String.Empty;

            // Manual placement makes the form keep the Location that Dimmer assigns, instead of a
            // position chosen by Windows.
            StartPosition = FormStartPosition.Manual;

            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;

            // The fade runs only when the XP-or-higher check passes and immediate is false.
            // Otherwise the form keeps full opacity and no Load handler is attached, so the timer
            // never starts.
            if (AceEnvironment.Instance.XpOrHigher && !immediate)
            {
                // The form starts at 0.01 rather than 0, so it appears almost invisibly and then
                // grows opaque.
                Opacity = 0.01f;

                Load += HandleLoad;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            m_Timer.Stop();
            m_Timer.Dispose();
            base.OnClosed(e);
        }

        void HandleLoad(object sender, EventArgs e)
        {
            // Each 50 ms tick adds 0.01. Starting from 0.01, the form reaches 1 after about 99
            // ticks, which is roughly five seconds.
            m_Timer.Interval = 50;
            m_Timer.Start();
            m_Timer.Tick += delegate(object s, EventArgs ea)
            {
                // Once the form is fully opaque the timer stops, so no further ticks change the
                // opacity.
                if (Opacity >= 1)
                {
                    m_Timer.Stop();
                    return;
                }
                try
                {
                    Opacity += 0.01f;
                }
                catch (Exception)
                {
                    // If raising the opacity throws, the form jumps straight to opaque, and the
                    // next tick stops the timer.
                    Opacity = 1;
                }
            };
        }

    }

    #region Dimmer

    /// <summary>
    /// Static helper that shows at most one tracked dim overlay at a time, held in m_DimForm.
    /// </summary>
    public class Dimmer
    {
        static DimForm m_DimForm;

        private static Bitmap CaptureImage(Rectangle rect)
        {
            // Copies the given screen rectangle into a memory bitmap. The desktop device context
            // is blitted into a compatible bitmap, the old bitmap is restored, the contexts are
            // released, and the handle is turned into a managed Bitmap before the GDI bitmap is
            // deleted.
            IntPtr desktophDC = Win32.GetWindowDC(Win32.GetDesktopWindow());
            IntPtr hMemDC = Win32.CreateCompatibleDC(desktophDC);
            IntPtr hMemBmp = Win32.CreateCompatibleBitmap(desktophDC, rect.Width, rect.Height);
            // When no compatible bitmap can be created, the method returns null and Start shows
            // nothing.
            if (hMemBmp != IntPtr.Zero)
            {
                IntPtr hOldBmp = Win32.SelectObject(hMemDC, hMemBmp);
                // SRCCOPY
                Win32.BitBlt(hMemDC, 0, 0, rect.Width, rect.Height, desktophDC,
                       rect.X, rect.Y, 0x00CC0020);
                Win32.SelectObject(hMemDC, hOldBmp);
                Win32.DeleteDC(hMemDC);
                Win32.ReleaseDC(Win32.GetDesktopWindow(), desktophDC);
                Bitmap bmp = Image.FromHbitmap(hMemBmp);
                Win32.DeleteObject(hMemBmp);
                GC.Collect();
                return bmp;
            }
            return null;
        }

        public static bool FadeToGray
        {
            get
            {
                return m_FadeToGray;
            }
            set
            {
                m_FadeToGray = value;
            }
        }

        public static bool Immediate
        {
            get
            {
                return m_Immediate;
            }
            set
            {
                m_Immediate = value;
            }
        }

        /// <summary>
        /// With a null control the whole virtual screen is dimmed. Otherwise only the control's
        /// on-screen rectangle is captured and covered.
        /// </summary>
        public static void Start(Control c, Form owner = null)
        {
            Image im = null;
            Point p = new Point(0, 0);
            if (c == null)
            {
                // The virtual screen spans all monitors, so its origin can be negative. For
                // example, with a 1920-pixel monitor to the left of the primary one, X is -1920.
                p.X = Win32.GetSystemMetrics(Win32.SM_XVIRTUALSCREEN);
                p.Y = Win32.GetSystemMetrics(Win32.SM_YVIRTUALSCREEN);
                int cx = Win32.GetSystemMetrics(Win32.SM_CXVIRTUALSCREEN);
                int cy = Win32.GetSystemMetrics(Win32.SM_CYVIRTUALSCREEN);
                im = CaptureImage(new Rectangle(p.X, p.Y, cx, cy));
            }
            else
            {
                if (c is Form)
                {
                    // A form's Location is already given in screen coordinates.
                    p = c.Location;
                }
                else
                {
                    // Location is relative to the parent, so it is converted through the parent.
                    p = c.Parent.PointToScreen(c.Location);
                }
                im = CaptureImage(new Rectangle(p, c.Size));
            }
            // A failed capture leaves the current m_DimForm unchanged and shows nothing.
            if (im == null)
            {
                return;
            }
            // m_Immediate decides whether the new form fades in or appears fully opaque at once.
            m_DimForm = new DimForm(m_Immediate);
            m_DimForm.BackgroundImageLayout = ImageLayout.None;
            m_DimForm.BackgroundImage = im;
            m_DimForm.Location = p;
            m_DimForm.Size = im.Size;
            m_DimForm.TopMost = true;
            m_DimForm.Owner = owner;
            // Closing the form clears m_DimForm, so Stop and the DimForm property see null
            // afterwards.
            m_DimForm.FormClosed += new FormClosedEventHandler(DimForm_FormClosed);

            // The color matrix gives each output channel the weighted sum 0.30R + 0.59G + 0.11B.
            // For example, pure red (255,0,0) becomes about (77,77,77).
            if (m_FadeToGray)
            {
                Bitmap dest = new Bitmap(im.Width, im.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Graphics gr = Graphics.FromImage(dest);
                System.Drawing.Imaging.ColorMatrix cm =
                    new System.Drawing.Imaging.ColorMatrix(new float[][]
                    {
                    new float[]{0.30f,0.30f,0.30f,0,0},
                    new float[]{0.59f,0.59f,0.59f,0,0},
                    new float[]{0.11f,0.11f,0.11f,0,0},
                    new float[]{   0,   0,   0,1,0,0},
                    new float[]{   0,   0,   0,0,1,0},
                    new float[]{   0,   0,   0,0,0,1},
                    });
                System.Drawing.Imaging.ImageAttributes attributes =
                    new System.Drawing.Imaging.ImageAttributes();
                attributes.SetColorMatrix(cm);
                attributes.SetGamma(1f);
                gr.DrawImage(im, new Rectangle(0, 0, im.Width, im.Height),
                    0, 0, im.Width, im.Height, GraphicsUnit.Pixel, attributes);
                gr.Dispose();
                // The gray copy replaces the captured image. Its size is the same, so the form
                // stays aligned with the captured area.
                m_DimForm.BackgroundImage = dest;
                m_DimForm.Size = dest.Size;
            }

            m_DimForm.Show();
        }

        static void DimForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_DimForm = null;
        }

        /// <summary>
        /// Does nothing when no overlay is showing. Otherwise, closing fires FormClosed, which
        /// resets m_DimForm.
        /// </summary>
        public static void Stop()
        {
            if (m_DimForm != null)
            {
                m_DimForm.Close();
            }
        }

        /// <summary>
        /// The overlay currently showing, or null when none is showing or the last one was closed.
        /// </summary>
        public static Form DimForm
        {
            get
            {
                return m_DimForm;
            }
        }

        /// <summary>
        /// By default the captured image is turned gray and the overlay fades in.
        /// </summary>
        static bool m_FadeToGray = true;
        static bool m_Immediate = false;
    }

    #endregion

}
