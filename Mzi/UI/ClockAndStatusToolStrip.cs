/*
 * Wraps a ClockAndStatusContainer in a ToolStripControlHost so it can sit in a tool strip. Every
 * public property and both Start and Stop forward to the hosted container through CC, so values
 * set here show on the container's next timer tick.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
  /// <summary>
  /// A host wrapper for clock container
  /// </summary>
  public class ClockAndStatusToolStrip : ToolStripControlHost
  {
    public ClockAndStatusToolStrip()
      : base(new ClockAndStatusContainer())
    {
    }

    private ClockAndStatusContainer CC
    {
      // Returns the container passed to the base constructor, cast back from the generic Control.
      get { return this.Control as ClockAndStatusContainer; }
    }

    public Label ClockLabel
    {
      get { return CC.ClockLabel; }
    }
    public Label StatusLabel
    {
      get { return CC.StatusLabel; }
    }

    public string StatusText
    {
      get { return CC.StatusText; }
      set { CC.StatusText = value; }
    }

    public string Status
    {
      get { return CC.Status; }
      set { CC.Status = value; }
    }

    public Color ColorOK
    {
      get { return CC.ColorOK; }
      set { CC.ColorOK = value; }
    }

    public Color ColorWarning
    {
      get { return CC.ColorWarning; }
      set { CC.ColorWarning = value; }
    }

    public Color ColorError
    {
      get { return CC.ColorError; }
      set { CC.ColorError = value; }
    }

    public void Stop()
    {
      CC.Stop();
    }

    public void Start()
    {
      CC.Start();
    }
  }
}
