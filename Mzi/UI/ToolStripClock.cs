/*
 * A tool strip item hosting a Label that a one-second timer refreshes with the current time, or
 * with process private memory in KB after a double-click. Hovering sets the tooltip to the long
 * date. Color and font setters are copied onto the label. Start, Stop and Dispose control the
 * timer.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
  public class ToolStripClock : ToolStripControlHost
	{
    private Timer m_Timer;
    private bool m_DisplayMem = false; // keep track of what to show

    public ToolStripClock()
      : base(new Label())
		{
      this.TimeFormat = null;
      // Label is the hosted control passed to the base constructor, cast back from Control.
      this.Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this.m_Timer = new System.Windows.Forms.Timer();
      this.m_Timer.Interval = 1000;
      this.m_Timer.Tick += new System.EventHandler(this.OnTimeTick);
      this.m_Timer.Enabled = true;
      this.m_Timer.Start();
      // Fills the label at once rather than after the first 1000 ms tick.
      ShowText();
      this.MouseHover += new EventHandler(this.OnMouseHover);
      this.DoubleClick += new System.EventHandler(this.HandleDoubleClick);
		}

    private void HandleDoubleClick(object sender, System.EventArgs e)
    {
      // Only flips the flag; the text changes on the next tick.
      m_DisplayMem = !m_DisplayMem;
    }

    public string TimeFormat
    {
      get;
      set;
    }

    public Label Label
    {
      get { return this.Control as Label; }
    }

    private void ShowText()
    {
      if (m_DisplayMem)
      {
        long mem = Process.GetCurrentProcess().PrivateMemorySize64;
        // Example: 52,428,800 bytes / 1024 = 51200, shown as "51,200" with the culture's group
        // separator; values under 10 show two digits, e.g. 5 → "05".
        Control.Text = string.Format("{0:0,0}", mem / 1024);
      }
      else
      {
        // A null or empty format uses the long time pattern; otherwise a custom format such as
        // "HH:mm" gives "14:05".
        if (String.IsNullOrEmpty(this.TimeFormat))
        {
          Control.Text = DateTime.Now.ToLongTimeString();
        }
        else
        {
          Control.Text = DateTime.Now.ToString(this.TimeFormat);
        }
      }
    }

    private void OnTimeTick(object sender, EventArgs e)
    {
      ShowText();
    }


    private void OnMouseHover(object sender, EventArgs e)
    {
      // Refreshed on every hover, so the tooltip shows the date at hover time.
      ToolTipText = DateTime.Now.ToLongDateString();
    }

    #region Visual styles from Super container

    /// <summary>
    /// Gets/sets the background color for the control.
    /// </summary>
    public override Color BackColor
    {
      get
      {
        return base.BackColor;
      }
      set
      {
        base.BackColor = value;
        Label.BackColor = value;
      }
    }
    /// <summary>
    /// Gets/sets the foreground color of the control
    /// </summary>
    public override Color ForeColor
    {
      get
      {
        return base.ForeColor;
      }

      set
      {
        base.ForeColor = value;
        Label.ForeColor = value;
      }
    }
    /// <summary>
    /// Gets/sets the font for the control.
    /// </summary>
    public override System.Drawing.Font Font
    {
      get
      {
        return base.Font;
      }

      set
      {
        base.Font = value;
        // Unlike the two-label container, the label receives the font unchanged.
        Label.Font = value;
      }
    }

    #endregion


    #region REquired Overrides
    public void Stop()
    {
      // The IsDisposed guard makes Stop and Start do nothing once the item has been disposed.
      if (IsDisposed)
        return;
      m_Timer.Stop();
    }

    public void Start()
    {
      if (IsDisposed)
        return;
      m_Timer.Start();
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Stop the timer when the user control is disposed.
        this.m_Timer.Stop();
      }
      base.Dispose(disposing);
    }
    #endregion

	}
}
