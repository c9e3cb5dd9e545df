/*
 * Top-most window that fills itself with an AceChatControl and starts the chat page only once the
 * core connection is up. Navigation is tried on first activation and again on each OnConnected
 * callback, and m_NeedNavigate limits it to one success. A user close only hides the window;
 * ForceClose lets it really close, after which it unregisters from the core client. Skin changes
 * arrive through a subscription that is removed on dispose.
 */
using Solvelin.AIEBrowser;
using Lanralin.CoreClient;
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
  [System.ComponentModel.DisplayName("חלון צ'אט")]
  public class ChatControlWindow : ExtraWindow, ICoreClientBase
  {
    bool m_ForeClose;
    /// <summary>
    /// Cleared after the first successful navigation, so later activations and reconnects don't
    /// reload the chat page.
    /// </summary>
    bool m_NeedNavigate = true;
    AceChatControl m_ChatControl;

    public ChatControlWindow()
    {
      ControlName = "חלון צ'אט";
      InitializeChatControl();
      OnSkinChanged();
      AceSkinManager.Instance.CurrentSkinChanged += new SkinEventHandler(Instance_CurrentSkinChanged);
      CoreClient.Instance.RegisterCoreClientUser(this);
    }

    protected override void  OnControlActivate(bool firstTime)
    {
      if(firstTime)
      {
        StartNavigate();
      }
    }

    void StartNavigate()
    {
      // Does nothing while not connected; OnConnected calls it again later.
      if(m_NeedNavigate && CoreClient.Instance.GetConnectionStatus() == ConnectionStatus.Connected)
      {
        WindowStatus = Status.Ready;
        m_ChatControl.StartNavigate();
        m_ChatControl.ActiveStatus = true;
        m_NeedNavigate = false;
      }
    }

    public void OnConnected()
    {
      // The connection callback may arrive off the UI thread, so the call is marshaled through the
      // AceBar control.
      if (MziGui.Application.AceBar.InvokeRequired)
      {
        System.Action o = () =>
          {
            StartNavigate();
          };
        MziGui.Application.AceBar.BeginInvoke(o);
      }
      else
      {
        StartNavigate();
      }
    }

    public void OnPermissions()
    {
    }

    public override void ForceClose()
    {
      m_ForeClose = true;
      base.ForceClose();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      // Without a force close the close is cancelled and the window is hidden, keeping the chat
      // control and its state; Ready turns to Closed to mark it hidden.
      if (m_ForeClose)
      {
        return;
      }

      e.Cancel = true;
      Visible = false;
      if (WindowStatus == Status.Ready)
      {
        WindowStatus = Status.Closed;
      }
    }

    protected override void OnClosed(EventArgs e)
    {
      // Undoes the registration made in the constructor.
      CoreClient.Instance.UnRegisterCoreClientUser(this);
      WindowStatus = Status.Disposed;
      Visible = false;
    }

    void Instance_CurrentSkinChanged(object sender, SkinEventArgs e)
    {
      OnSkinChanged();
    }

    void OnSkinChanged()
    {
      var ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
      AceSkinManager.SimpleApplyDrawStyle(this, ds);
    }

    public override object Clone()
    {
      return null;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        AceSkinManager.Instance.CurrentSkinChanged -= Instance_CurrentSkinChanged;
      }

      base.Dispose(disposing);
    }

    private void InitializeChatControl()
    {
      m_ChatControl = new AceChatControl();
      m_ChatControl.Location = new System.Drawing.Point(0, 0);
      m_ChatControl.Name = "ChatControl";
      m_ChatControl.Size = new System.Drawing.Size(300, 400);
      m_ChatControl.Dock = System.Windows.Forms.DockStyle.Fill;
      Controls.Add(m_ChatControl);
    }

    protected override void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChatControlWindow));
      this.SuspendLayout();
      // 
      // ChatControlWindow
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.ClientSize = new System.Drawing.Size(749, 512);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MinimumSize = new System.Drawing.Size(436, 539);
      this.Name = "ChatControlWindow";
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = "צ'אט";
      this.TopMost = true;
      this.WindowLocation = new System.Drawing.Point(0, 0);
      this.WindowSize = new System.Drawing.Size(765, 550);
      this.ResumeLayout(false);

    }
  }
}
