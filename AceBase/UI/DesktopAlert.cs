/*
 * Builds a borderless, topmost, right-to-left window of a fixed size that is used in two ways. As
 * a message pop-up it raises an event for each button and link, and with auto-close on it runs a
 * 50 ms timer. The timer waits out eight seconds, may fade the window, then raises TimedOut and
 * closes it. Given a DesktopAlertBehaviour, it is a dialog whose checkboxes are copied into that
 * behaviour only on OK. Both constructors call BuildWindow before wiring their own handlers, and
 * both share the drag handling that moves the window with the mouse.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The pop-up window of a new message (one DesktopAlertInfo): its image, source and subject as
    /// links, the start of its text, how many more wait, and buttons to close, go to the next one
    /// and acknowledge it. Without WaitForOk it closes by itself after a while (fading out when
    /// asked). Built with a DesktopAlertBehaviour it is the dialog that edits that behaviour and
    /// shows where the alerts appear; it can be dragged to another place.
    /// </summary>
    public class DesktopAlert : Form
    {
        /// <summary>
        /// Every child's bounds below are worked out from this size, so changing it moves them too;
        /// the OK button, for example, starts at x = 320 - 62 = 258.
        /// </summary>
        public static readonly Size AlertSize = new Size(320, 118);
        /// <summary>
        /// A message stays fully shown for 8000 ms. Ticks come every 50 ms, and each fading tick
        /// lowers Opacity by 0.1, so a fade from full opacity takes about ten ticks, half a second.
        /// </summary>
        private const int ShowMilliseconds = 8000;
        private const int FadeStepMilliseconds = 50;

        private readonly AceControlBase m_Owner;
        private readonly DesktopAlertManager m_Manager;
        private readonly DesktopAlertBehaviour m_Behaviour;
        /// <summary>
        /// Only the message constructor sets these. In the behaviour dialog both stay false, so
        /// RestartTimeout never starts the timer there.
        /// </summary>
        private readonly bool m_FadeOut;
        private readonly bool m_AutoClose;
        private readonly Timer m_Timer = new Timer();
        private DesktopAlertInfo m_AlertInfo;
        /// <summary>
        /// The moment the eight seconds count from. RestartTimeout resets it, and so does every
        /// tick while the mouse is over the window.
        /// </summary>
        private DateTime m_ShownAt;
        private bool m_Fading;
        /// <summary>
        /// Point.Empty means no drag is in progress. Otherwise it holds the last mouse position in
        /// screen coordinates, so moving the window under the cursor does not upset the offset.
        /// </summary>
        private Point m_DragStart = Point.Empty;

        private readonly PictureBox m_Image = new PictureBox();
        private readonly LinkLabel m_SourceLink = new LinkLabel();
        private readonly LinkLabel m_SubjectLink = new LinkLabel();
        private readonly Label m_Description = new Label();
        private readonly Label m_WaitingLabel = new Label();
        private readonly Button m_CloseButton = new Button();
        private readonly Button m_ForwardButton = new Button();
        private readonly Button m_OkButton = new Button();
        private readonly CheckBox m_PlaySound = new CheckBox();
        private readonly CheckBox m_WaitForOk = new CheckBox();
        private readonly CheckBox m_FadeOutCheck = new CheckBox();

        public event EventHandler CloseClicked;
        public event EventHandler SubjectLinkClicked;
        public event EventHandler SourceLinkClicked;
        public event EventHandler TimedOut;
        public event EventHandler ForwardClicked;
        public event EventHandler OkClicked;

        /// <summary>A message pop-up; autoClose: it closes by itself after a while.</summary>
        public DesktopAlert(AceControlBase owner, DesktopAlertManager manager, bool fadeOut, bool autoClose)
        {
            m_Owner = owner;
            m_Manager = manager;
            m_FadeOut = fadeOut;
            m_AutoClose = autoClose;
            BuildWindow();
            // CloseClicked listeners run before the window closes, so they can still read
            // AlertInfo.
            m_CloseButton.Click += (s, e) => { CloseClicked?.Invoke(this, EventArgs.Empty); ForceClose(); };
            m_ForwardButton.Click += (s, e) => ForwardClicked?.Invoke(this, EventArgs.Empty);
            m_OkButton.Click += (s, e) => OkClicked?.Invoke(this, EventArgs.Empty);
            m_SubjectLink.LinkClicked += (s, e) => SubjectLinkClicked?.Invoke(this, EventArgs.Empty);
            m_SourceLink.LinkClicked += (s, e) => SourceLinkClicked?.Invoke(this, EventArgs.Empty);
            // The timer is not started here; RestartTimeout starts it once the window is visible.
            m_Timer.Interval = FadeStepMilliseconds;
            m_Timer.Tick += HandleTimerTick;
            // Zero clears the count text and disables the forward button until the caller says
            // more messages wait.
            Waiting = 0;
        }

        /// <summary>The dialog that edits the behaviour of the alerts; OK keeps the changes in it.</summary>
        public DesktopAlert(AceControlBase owner, DesktopAlertManager manager, DesktopAlertBehaviour behaviour)
        {
            m_Owner = owner;
            m_Manager = manager;
            m_Behaviour = behaviour;
            BuildWindow();
            m_SubjectLink.Text = "מיקום והתנהגות ההודעות הקופצות";
            // The dialog reuses the pop-up layout. It hides the parts that only mean something for
            // a message, and the subject link serves as its title.
            m_SourceLink.Visible = m_ForwardButton.Visible = m_WaitingLabel.Visible = false;
            m_PlaySound.Text = "השמע צליל";
            m_WaitForOk.Text = "המתן לאישור";
            m_FadeOutCheck.Text = "היעלם בהדרגה";
            m_PlaySound.Checked = behaviour.PlaySound;
            m_WaitForOk.Checked = behaviour.WaitForOk;
            m_FadeOutCheck.Checked = behaviour.FadeOut;
            // The checkboxes stack from y = 42 in 20-pixel steps (42, 62, 82), 160 pixels from the
            // right edge, where a message's description would be.
            int y = 42;
            foreach (CheckBox c in new[] { m_PlaySound, m_WaitForOk, m_FadeOutCheck })
            {
                c.AutoSize = true;
                c.Location = new Point(AlertSize.Width - 160, y);
                c.RightToLeft = RightToLeft.Yes;
                Controls.Add(c);
                y += 20;
            }
            m_Description.Visible = false;
            // Only OK copies the checkboxes back into the behaviour. Setting DialogResult closes a
            // form shown with ShowDialog, so the close button leaves the behaviour as it was.
            m_OkButton.Click += (s, e) =>
            {
                m_Behaviour.PlaySound = m_PlaySound.Checked;
                m_Behaviour.WaitForOk = m_WaitForOk.Checked;
                m_Behaviour.FadeOut = m_FadeOutCheck.Checked;
                DialogResult = DialogResult.OK;
            };
            m_CloseButton.Click += (s, e) => DialogResult = DialogResult.Cancel;
        }

        private void BuildWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            // Manual start position leaves the placement to whoever sets Location.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Size = AlertSize;
            RightToLeft = RightToLeft.Yes;

            m_Image.SizeMode = PictureBoxSizeMode.CenterImage;
            // Bounds count from the left edge even though RightToLeft is Yes, so the image sits at
            // the right (x = 280) and the close button at the left.
            m_Image.Bounds = new Rectangle(AlertSize.Width - 40, 6, 32, 32);
            m_SourceLink.Bounds = new Rectangle(60, 6, AlertSize.Width - 104, 16);
            m_SubjectLink.Bounds = new Rectangle(8, 24, AlertSize.Width - 52, 16);
            m_Description.Bounds = new Rectangle(8, 42, AlertSize.Width - 16, 44);
            m_WaitingLabel.Bounds = new Rectangle(8, 92, 120, 18);
            m_CloseButton.Text = "X";
            m_CloseButton.Bounds = new Rectangle(6, 4, 22, 20);
            m_ForwardButton.Text = "<<";
            m_ForwardButton.Bounds = new Rectangle(AlertSize.Width - 118, 90, 50, 22);
            m_OkButton.Text = "אישור";
            m_OkButton.Bounds = new Rectangle(AlertSize.Width - 62, 90, 56, 22);
            foreach (var l in new Label[] { m_SourceLink, m_SubjectLink, m_Description, m_WaitingLabel })
            {
                l.AutoEllipsis = true;
                l.TextAlign = ContentAlignment.TopRight;
            }
            Controls.AddRange(new Control[] { m_Image, m_SourceLink, m_SubjectLink, m_Description, m_WaitingLabel, m_CloseButton, m_ForwardButton, m_OkButton });

            // Colors and font come from the current skin's style for this form type. They are read
            // once, when the window is built.
            DrawStyle ds = AceSkinManager.Instance.CurrentSkin.TypeGetDrawStyle(typeof(DesktopAlert));
            BackColor = ds.BackColor;
            ForeColor = ds.ForeColor;
            Font = ds.Font;

            // The description and image cover much of the window, so dragging works on them as
            // well as the form; the links and buttons keep their own clicks.
            foreach (Control c in new Control[] { this, m_Description, m_Image })
            {
                c.MouseDown += HandleDragMouseDown;
                c.MouseMove += HandleDragMouseMove;
                c.MouseUp += (s, e) => m_DragStart = Point.Empty;
            }
        }

        /// <summary>The message shown; a new one shows for the full time again.</summary>
        public DesktopAlertInfo AlertInfo
        {
            get { return m_AlertInfo; }
            set
            {
                m_AlertInfo = value;
                m_Image.Image = value?.Image;
                m_SourceLink.Text = value?.Sender;
                m_SubjectLink.Text = value?.Subject;
                m_Description.Text = value?.Description;
                // With no message the layout stays right-to-left; otherwise the message decides,
                // and the alignment follows so left-to-right text starts at the left.
                RightToLeft rtl = value == null ? RightToLeft.Yes : value.GetRightToLeft();
                foreach (var l in new Label[] { m_SourceLink, m_SubjectLink, m_Description })
                {
                    l.RightToLeft = rtl;
                    l.TextAlign = rtl == RightToLeft.Yes ? ContentAlignment.TopRight : ContentAlignment.TopLeft;
                }
                // A new message resets the eight-second count and ends any fade in progress.
                RestartTimeout();
            }
        }

        /// <summary>How many more messages wait to be shown.</summary>
        public int Waiting
        {
            set
            {
                // For 3, the label shows the count in its text and the forward button is enabled;
                // 0 or a negative value blanks the label and disables the button.
                m_WaitingLabel.Text = value > 0 ? string.Format("עוד {0} הודעות", value) : string.Empty;
                m_ForwardButton.Enabled = value > 0;
            }
        }

        /// <summary>The opacity the window starts with, in percent.</summary>
        public int StartOpacity
        {
            // The value is clamped to 0-100 and scaled: 150 gives 1.0, 40 gives 0.4 and -5 gives
            // 0.
            set { Opacity = Math.Max(0, Math.Min(100, value)) / 100.0; }
        }

        protected override bool ShowWithoutActivation
        {
            // Message pop-ups appear without taking the focus from the window in use, while the
            // behaviour dialog takes the focus so its checkboxes can be used at once.
            get { return m_Behaviour == null; }
        }

        /// <summary>Shows the pop-up without taking the focus from the window in use.</summary>
        public void ShowWithoutActivate()
        {
            Show();
            // RestartTimeout only starts the timer once Visible is true, so setting AlertInfo
            // before showing did not start it; it runs again here, after Show.
            RestartTimeout();
        }

        /// <summary>Marks the message shown as read.</summary>
        public void MarkAsRead()
        {
            m_AlertInfo?.MarkAsRead();
        }

        /// <summary>Closes at once, without fading.</summary>
        public void ForceClose()
        {
            // The timer stops first so no tick reaches a closing window. The check keeps Close
            // from being called on a form that is disposed or being disposed.
            m_Timer.Stop();
            if (!IsDisposed && !Disposing)
                Close();
        }

        private void RestartTimeout()
        {
            m_ShownAt = DateTime.Now;
            m_Fading = false;
            // Pop-ups built with autoClose false, and the behaviour dialog, never start the timer,
            // so they stay until a button closes them.
            if (m_AutoClose && Visible)
                m_Timer.Start();
        }

        private void HandleTimerTick(object sender, EventArgs e)
        {
            // The time runs again while the mouse is over the pop-up.
            if (Bounds.Contains(Control.MousePosition))
            {
                m_ShownAt = DateTime.Now;
                m_Fading = false;
                // This undoes any fade in progress.
                Opacity = 0.99;
                return;
            }
            // Until the fade begins, ticks return until 8000 ms have passed. Once m_Fading is set,
            // the time check is skipped and the fade goes on tick by tick.
            if (!m_Fading && (DateTime.Now - m_ShownAt).TotalMilliseconds < ShowMilliseconds)
                return;
            m_Fading = true;
            // With fading on, each tick lowers Opacity by 0.1 until it is 0.1 or less. Without
            // fading, the first tick past the time closes the window.
            if (m_FadeOut && Opacity > 0.1)
            {
                Opacity -= 0.1;
                return;
            }
            m_Timer.Stop();
            // TimedOut is raised before Close, so listeners still see the window open and can tell
            // a timeout from a close click.
            TimedOut?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void HandleDragMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                m_DragStart = Control.MousePosition;
        }

        private void HandleDragMouseMove(object sender, MouseEventArgs e)
        {
            if (m_DragStart == Point.Empty)
                return;
            Point p = Control.MousePosition;
            // The window moves by how far the mouse moved since the last event: going from
            // (500,300) to (510,296) shifts it 10 right and 4 up. Storing the new point makes the
            // next move relative to this one.
            Location = new Point(Location.X + p.X - m_DragStart.X, Location.Y + p.Y - m_DragStart.Y);
            m_DragStart = p;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the right and bottom edges of the one-pixel frame
            // inside the window.
            using (var pen = new Pen(ForeColor))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not among the form's Controls, so it is disposed here along with the
            // form.
            if (disposing)
                m_Timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
