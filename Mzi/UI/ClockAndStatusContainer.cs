/*
 * A user control that stacks two labels: a clock and a status line. A one-second WinForms timer
 * calls ShowText. ShowText writes either the time or the process's private memory in KB into the
 * clock label, colors the status label from the Status string and copies StatusText into it.
 * Status and StatusText are plain properties, so callers' changes appear on the next tick.
 * Double-clicking the clock toggles memory mode. Double-clicking the status label opens a
 * SystemStatusPopup. Start, Stop and Dispose control the timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
  /// <summary>
  /// User Control  that shows a clock and a status
  /// </summary>
  public class ClockAndStatusContainer : UserControl
  {
    #region Constructor/Destructor
    public ClockAndStatusContainer()
    {
      InitializeComponent();
      // In design mode no timer or handlers are set up, so the labels keep their designer text.
      if (DesignMode)
        return;

      // A null TimeFormat makes ShowText fall back to ToLongTimeString.
      this.TimeFormat = null;
      this.m_ClockLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

      this.m_Timer = new System.Windows.Forms.Timer();
      this.m_Timer.Interval = 1000;
      this.m_Timer.Tick += new System.EventHandler(this.OnTimeTick);
      this.m_Timer.Enabled = true;
      this.m_Timer.Start();
      // Called once here so the clock shows a value before the first 1000 ms tick.
      ShowText();
      this.m_ClockLabel.MouseHover += new System.EventHandler(this.OnClockMouseHover);
      this.m_ClockLabel.DoubleClick += new System.EventHandler(this.HandleClockDoubleClick);

      m_StatusLabel.DoubleClick += new EventHandler(M_StatusLabel_DoubleClick);

    }

    public Label ClockLabel
    {
      get { return m_ClockLabel; }
    }
    public Label StatusLabel
    {
      get { return m_StatusLabel; }
    }

    private void M_StatusLabel_DoubleClick(object sender, EventArgs e)
    {
      SystemStatusPopup p = new SystemStatusPopup();
      p.ShowDialog(this);
    }

    private void HandleClockDoubleClick(object sender, EventArgs e)
    {
      // Only flips the flag; the label changes on the next tick, up to a second later.
      m_DisplayMem = !m_DisplayMem;
    }
    #endregion Constructor/Destructor

    #region External formats

    /// <summary>
    /// Time display format ex. "HH:mm:ss"
    /// </summary>
    public string TimeFormat { get; set; }

    /// <summary>
    /// Text to display by the clock
    /// </summary>
    public string StatusText { get; set; }

    /// <summary>
    /// Status of system: OK, Error, Warning
    /// </summary>
    public string Status { get; set; }

    private void ShowText()
    {
      // Memory mode returns early, so the status label's color and text are not refreshed while
      // memory is shown. Example: 52,428,800 bytes / 1024 = 51200, shown as "51,200" with the
      // culture's group separator; values under 10 get two digits, e.g. 5 → "05".
      if (m_DisplayMem)
      {
        long mem = Process.GetCurrentProcess().PrivateMemorySize64;
        m_ClockLabel.Text = string.Format("{0:0,0}", mem / 1024);
        return;
      }
      else
      {
        if (String.IsNullOrEmpty(TimeFormat))
        {
          this.m_ClockLabel.Text = DateTime.Now.ToLongTimeString();
        }
        else
        {
          this.m_ClockLabel.Text = DateTime.Now.ToString(TimeFormat);
        }
      }
      Color foreColor = this.ForeColor;
      // Matching is exact and case-sensitive on "Ok", "Warning", "Unknown" and "Error"; any other
      // value, including null, keeps the control's own ForeColor.
      switch (this.Status)
      {
        case "Ok":
          foreColor = this.ColorOK;
          break;
        case "Warning":
        case "Unknown":
          foreColor = this.ColorWarning;
          break;
        case "Error":
          foreColor = this.ColorError;
          break;
      }
      m_StatusLabel.ForeColor = foreColor;

      // A null or empty StatusText leaves the previous text, initially the designer text, in
      // place.
      if (!String.IsNullOrEmpty(StatusText))
      {
        m_StatusLabel.Text = StatusText;
      }
    }

    private void OnTimeTick(object sender, EventArgs e)
    {
      ShowText();
    }


    private void OnClockMouseHover(object sender, EventArgs e)
    {
    }

    #endregion External formats


    public Color ColorOK { get; set; }

    public Color ColorWarning { get; set; }

    public Color ColorError { get; set; }

    #region Visual styles from Super container
    /// <summary>
    /// Gets/sets the background color for the control.
    /// </summary>
    [Category("Appearance"),
    Description("Background color for the control.")]
    public override Color BackColor
    {
      get
      {
        return base.BackColor;
      }
      set
      {
        base.BackColor = value;

        this.m_ClockLabel.BackColor = value;
        // Both labels are given the same background so the control reads as one block.
        this.m_StatusLabel.BackColor = value;
      }
    }
    /// <summary>
    /// Gets/sets the foreground color of the control
    /// </summary>
    [Category("Appearance"),
      Description("Foreground color of the control.")]
    public override Color ForeColor
    {
      get
      {
        return base.ForeColor;
      }

      set
      {
        base.ForeColor = value;
        this.m_ClockLabel.ForeColor = value;
        // The status label's color set here is overwritten on the next tick by the Status-based
        // color.
        this.m_StatusLabel.ForeColor = value;
      }
    }
    /// <summary>
    /// Gets/sets the font for the control.
    /// </summary>
    [
     Category("Appearance"),
     Description("The font for the control.")
    ]
    public override System.Drawing.Font Font
    {
      get
      {
        return base.Font;
      }

      set
      {
        base.Font = value;

        // The labels get a font one point smaller, built from name and size only, so style such as
        // bold is dropped (10 pt bold → 9 pt regular). A size of 1 or less would give a
        // non-positive size, which the Font constructor rejects.
        Font f = new Font(value.Name, value.Size - 1);

        this.m_ClockLabel.Font = f;
        this.m_StatusLabel.Font = f;
      }
    }
    #endregion

    /// <summary>
    /// Builds a text report: StatusText, a blank line, then one line per service as
    /// "Service:SubService", followed by Priority, Status, Display and FullStatus separated by
    /// tabs.
    /// </summary>
    public string GetAllStatuses()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine(this.StatusText);
      sb.AppendLine("");

      // ToArray takes a snapshot of the collection before the loop walks it.
      LanralinServiceStatus[] sl = LanralinSystemStatus.ServiceStatuses.ToArray();
      foreach (LanralinServiceStatus s in sl)
      {
        sb.AppendLine(String.Format("{0}:{1}\t{2}\t{3}\t{4}\t{5}", 
          s.Service, s.SubService, s.Priority, s.Status, s.Display, s.FullStatus));
      }

      return sb.ToString();
    }

    
    public void Stop()
    {
      // The IsDisposed check makes Stop and Start do nothing once the control has been disposed.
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
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Stop the timer when the user control is disposed.
        m_Timer.Stop();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    private System.Windows.Forms.Label m_ClockLabel;
    private System.Windows.Forms.Label m_StatusLabel;
    private System.Windows.Forms.Timer m_Timer;
    /// <summary>
    /// false shows the clock; true shows process memory. HandleClockDoubleClick toggles it.
    /// </summary>
    private bool m_DisplayMem = false; // keep track of what to show

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.m_ClockLabel = new System.Windows.Forms.Label();
      this.m_StatusLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // clockLabel
      // 
      this.m_ClockLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.m_ClockLabel.AutoSize = true;
      this.m_ClockLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
      this.m_ClockLabel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
      this.m_ClockLabel.Name = "m_ClockLabel";
      this.m_ClockLabel.TabIndex = 1;
      this.m_ClockLabel.Text = "--";
      // 
      // m_StatusLabel
      // 
      this.m_StatusLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.m_StatusLabel.AutoSize = true;
      this.m_StatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
      this.m_StatusLabel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
      this.m_StatusLabel.Name = "m_StatusLabel";
      this.m_StatusLabel.TabIndex = 2;
      this.m_StatusLabel.Text = "מחכה לסטטוס  ";
      // 
      // ClockAndStatusContainer
      // 
      this.AutoSize = true;
      this.BackColor = System.Drawing.Color.Navy;
      this.Controls.Add(this.m_StatusLabel);
      this.Controls.Add(this.m_ClockLabel);
      this.ForeColor = System.Drawing.SystemColors.ControlLightLight;
      this.Name = "ClockAndStatusContainer";
      this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
      this.Size = new System.Drawing.Size(100, 10);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion Component Designer generated code
  }
}
