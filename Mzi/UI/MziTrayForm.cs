/*
 * A borderless form, kept out of the taskbar, that hosts a MziTray over its owner MziNotebook.
 * Handlers on the owner move the form whenever the owner moves or resizes. They show it after a
 * delay when the owner becomes visible or leaves the minimized state, and hide it when the owner
 * is hidden. Delayed showing uses a one-shot timer whose tick places the form and then shows it.
 */
using System;
using System.Windows.Forms;
using Lanralin;
using System.Drawing;

namespace Solvelin.Ace.UI
{
  /// <summary>
  /// A form made to host a menu bar (used as a tray in it's own form)
  /// </summary>
  public class MziTrayForm : Form
  {
    private FormWindowState m_PrevState;
    public MziTrayForm(MziNotebook owner)
    {
      this.FormBorderStyle = FormBorderStyle.None;
      Color backgroundColor = Color.FromArgb(204, 143, 243);
      this.BackColor = backgroundColor;
      // Using the back color as TransparencyKey makes areas in that color see-through; the tray
      // reuses the same color so only its items remain visible.
      this.TransparencyKey = backgroundColor;

      this.Owner = owner;
      this.StartPosition = FormStartPosition.Manual;
      // Menu height plus 4 leaves room for the tray's 2-pixel padding above and below.
      int height = SystemInformation.MenuHeight + 4;
      this.Location = new Point(0, 0);
      this.MinimumSize = new Size(150, height);
      this.ShowInTaskbar = false;
      this.Size = this.MinimumSize;
      Visible = false;

      owner.VisibleChanged += owner_VisibleChanged;
      owner.Move += owner_Move;
      owner.Resize += new EventHandler(owner_Resize);
      owner.SizeChanged += new EventHandler(owner_SizeChanged);

      // create the tray
      m_Tray.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
      m_Tray.Padding = new Padding(2, 2, 2, 2);
      m_Tray.ShowClock = true;
      m_Tray.ShowSeconds = true;
      m_Tray.Size = new System.Drawing.Size(this.Width, this.Height);
      m_Tray.Dock = System.Windows.Forms.DockStyle.Fill;
      m_Tray.BackColor = this.BackColor;
      this.Controls.Add(m_Tray);

      // co-ordinate notebook and teay
      m_Timer.Interval = 1000;
      m_Timer.Tick += new EventHandler(m_Timer_Tick);
    }

    void owner_SizeChanged(object sender, EventArgs e)
    {
      Form owner = sender as Form;
      if (owner == null)
        return;

      // On leaving Minimized, the form is parked off-screen at (-10000, -10000), then shown 500 ms
      // later, when the timer tick repositions it. m_PrevState starts at its default, Normal.
      if (m_PrevState != owner.WindowState)
      {
        if (m_PrevState == FormWindowState.Minimized)
        {
          Location = new Point(-10000, -10000);
          ShowDelayed(500);
        }
        m_PrevState = owner.WindowState;
      }
    }

    private System.Windows.Forms.Timer m_Timer = new Timer();

    /// <summary>
    /// Runs once per ShowDelayed: it shows the form only if the owner is still visible, then stops
    /// the timer.
    /// </summary>
    void m_Timer_Tick(object sender, EventArgs e)
    {
      if (Owner.Visible)
      {
        UpdateLocation(Owner);
        Show();
      }
      m_Timer.Stop();
    }

    private MziTray m_Tray = new MziTray();
    public MziTray MziTray 
    {
      get { return m_Tray; }
    }

    private void UpdateLocation(Form f)
    {
      // width is half the owner's non-client width (one side border); noteBookHeight is the total
      // non-client height minus two borders. Example: Width 816, ClientSize.Width 800 → border 8;
      // Height 639, ClientSize.Height 600 → 39 − 16 = 23; the form goes to (Left + 8, Top + 32),
      // just inside the client area.
      int width = (f.Width - f.ClientSize.Width)/2;
      int bottomHeight = f.Height - f.ClientSize.Height;
      int noteBookHeight = bottomHeight - 2 * width;

      this.Location = new Point(f.Left + width, f.Top + noteBookHeight + width + 1);
    }

    void owner_Resize(object sender, EventArgs e)
    {
      Form owner = sender as Form;
      if (owner == null)
        return;

      UpdateLocation(owner);
    }

    public void ShowDelayed(int interval = 1000)
    {
      // Restarting the timer means repeated calls push the show back instead of stacking.
      m_Timer.Stop();
      m_Timer.Interval = interval;
      m_Timer.Start();
    }

    void owner_Move(object sender, EventArgs e)
    {
      Form owner = sender as Form;
      if (owner == null)
        return;

      UpdateLocation(owner);
    }

    void owner_VisibleChanged(object sender, EventArgs e)
    {
      Form owner = sender as Form;
      if (owner.Visible)
        ShowDelayed();
      else
        Visible = false;
    }
  }
}
