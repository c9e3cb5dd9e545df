/*
 * Wraps an AceLinkCommand in a toolbar button whose tooltip is the command's caption; a
 * DragSourceHelper also lets the button be dragged, and each drag carries the command's AceLink as
 * its data.
 */
namespace Solvelin.Ace.UI
{
  using System.Windows.Forms;


  public class AceLinkToolStripButton : CommandToolStripButton
  {
    private DragSourceHelper m_DragSourceHelper;
    private AceLinkCommand m_Command;


    public AceLinkToolStripButton(AceLinkCommand command) : base(command)
    {
      this.m_DragSourceHelper = new DragSourceHelper(this);
      this.m_DragSourceHelper.BeforeStartDrag += this.m_DragSourceHelper_BeforeStartDrag;
      this.ToolTipText = command.Caption;
      this.m_Command = command;
    }


    /// <summary>
    /// Runs before each drag starts and fills in the payload, allowing every drop effect.
    /// </summary>
    private void m_DragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
    {
      e.AllowedEffects = DragDropEffects.All;
      e.Data = this.m_Command.AceLink;
    }
  }
}
