/*
 * A borderless, minimized form whose visible presence is a NotifyIcon. SetStatusInfo stores a list
 * of icon names with status and text, shows the first icon and sets the tooltip. A 500 ms timer
 * then cycles through the list when it holds two or more icons, animating the tray icon. The
 * balloon methods show notifications through the same icon. Dispose hides the icon and stops the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
  /// <summary>
  /// MziBar that uses actual trayIcons
  /// </summary>
  public class MziMainForm : XMziBar
  {
    private IContainer components = null;
    private NotifyIcon notifyIcon;
    /// <summary>
    /// Shared by SetStatusInfo and the animation tick; both lock on this list while reading or
    /// replacing it.
    /// </summary>
    private List<string> m_TrayIcons = new List<string>();

    protected int m_IconIndex = 0;
    protected Timer m_AnimationTimer = new Timer();

    private string m_CurrentIconName = null;
    private string m_CurrentText;
    public string m_CurrentStatus;

    public MziMainForm()
    {
      InitializeComponent();

      m_AnimationTimer.Interval = 500;
      m_AnimationTimer.Tick += m_AnimationTimer_Tick;
      m_AnimationTimer.Start();
    }

    override protected void OnLoad(EventArgs e)
    {
      // The form is shrunk to zero size when it loads.
      Size = new System.Drawing.Size(0, 0);
    }

    public override string StatusIconName
    {
      get { return m_CurrentIconName; }
    }

    public override string StatusText
    {
      get { return m_CurrentText; }
    }

    public override string Status
    {
      get { return m_CurrentStatus; }
    }

    /// <summary>
    /// Show a single tray icon
    /// </summary>
    public void SetStatusInfo(string icon, string status, string text)
    {
      List<string> icons = new List<string>();
      icons.Add(icon);
      SetStatusInfo(icons, status, text);
    }

    /// <summary>
    /// Ovverride MziBar functionality
    /// </summary>
    public void SetStatusInfo(IEnumerable<string> icons, string status, string text)
    {
      // An empty sequence changes nothing, so icons, text and status all keep their old values.
      if (icons.Count() == 0)
        return;

      lock (m_TrayIcons)
      {
        m_TrayIcons.Clear();
        m_TrayIcons.AddRange(icons);
        // The first icon is shown at once. m_IconIndex is not reset, so animation continues from
        // the old index, wrapping if it is past the new count.
        SetNotifyIcon(m_TrayIcons[0]);
      }
      m_CurrentText = text;
      m_CurrentStatus = status;

      string caption = MziGui.Application.Caption + Environment.NewLine + text;
      // Keeps the tooltip within 63 characters: an 80-character caption becomes its first 60
      // characters plus "...", 63 in total.
      if (caption.Length > 63)
        caption = caption.Substring(0, 60) + "...";

      notifyIcon.Text = caption;
      if (!notifyIcon.Visible)
      {
        notifyIcon.Visible = true;
      }
    }

    public void SetTrayBalloon(string text, int timeout = 2000)
    {
      // Uses a fixed title with the default 2000 ms timeout.
      SetTrayBalloon("מגמה 20/20", text, timeout);
    }

    public void SetTrayBalloon(string title, string text, int timeout, ToolTipIcon icon = ToolTipIcon.Info)
    {
      notifyIcon.ShowBalloonTip(timeout, title, text, icon);
    }

    private void m_AnimationTimer_Tick(object sender, EventArgs e)
    {
      // Fewer than two icons means there is nothing to cycle through, so the icon stays as
      // SetStatusInfo left it.
      if (m_TrayIcons.Count < 2)
      {
        return;
      }
      // The index is advanced, then wrapped under the lock: with three icons it runs 1, 2, 0, 1,
      // and so on.
      m_IconIndex++;
      string iconToShow = null;
      lock (m_TrayIcons)
      {
        if (m_IconIndex >= m_TrayIcons.Count)
        {
          m_IconIndex = 0;
        }
        iconToShow = m_TrayIcons[m_IconIndex];
      }
      SetNotifyIcon(iconToShow);
    }

    private void SetNotifyIcon(string name)
    {
      m_CurrentIconName = name;
      // m_CurrentIconName is what StatusIconName reports, so it tracks the icon currently shown
      // during animation.
      notifyIcon.Icon = Util.ImageLoader.LoadIcon(name);
    }


    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The icon is hidden before the components container, which owns it, is disposed.
        notifyIcon.Visible = false;
        m_AnimationTimer.Stop();

        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
      // 
      // MziMainForm
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Text = "MziMainForm";
      this.WindowState = System.Windows.Forms.FormWindowState.Minimized;

    }

    #endregion
  }

}
