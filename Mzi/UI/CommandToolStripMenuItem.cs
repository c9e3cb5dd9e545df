/*
 * A menu item that mirrors an ICommand. It takes the command's caption and image, takes colors and
 * font from LanralinMenuManager's draw style, runs Execute on click, and builds nested items for
 * sub-commands recursively. For a checked AceSimpleBoolCommand it shows the check mark and, where
 * given, the true-state caption and image. Enabled reads the command and ignores assignments.
 */
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Inheritor of ToolStripMenuItem with the ability to hook for command. 
	/// </summary>
    public class CommandToolStripMenuItem: ToolStripMenuItem
    {
		private Solvelin.Ace.ICommand m_Command;
        
        public CommandToolStripMenuItem(Solvelin.Ace.ICommand command)
        {
            this.m_Command = command;
            this.Text = command.Caption;
            
			if (command.Image != null)
				this.Image = new System.Drawing.Bitmap(command.Image);

            DrawStyle style = LanralinMenuManager.Instance.DrawStyle;
            this.BackColor = style.BackColor;
            this.ForeColor = style.ForeColor;
            this.Font = style.Font;
            this.Click += delegate (object sender, EventArgs e) {this.m_Command.Execute();};

            // SubCommands may be null. Each separator command becomes a ToolStripSeparator, and
            // every other command recurses into a new menu item, so nesting depth follows the
            // command tree.
            if (command.SubCommands != null)
                foreach (ICommand subCommand in command.SubCommands)
                    if (subCommand as AceSeparatorCommand != null)
                        this.DropDownItems.Add(new ToolStripSeparator());
                    else
                        this.DropDownItems.Add(new CommandToolStripMenuItem(subCommand));

            AceSimpleBoolCommand boolCommand = command as AceSimpleBoolCommand;
            // Only the checked state changes anything; an unchecked bool command keeps the caption
            // and image set above.
            if (boolCommand != null && boolCommand.Checked)
            {
                this.Checked = boolCommand.Checked;
                if (!string.IsNullOrEmpty(boolCommand.CaptionTrue))
                    this.Text = boolCommand.CaptionTrue;
                if (boolCommand.ImageTrue != null)
                    this.Image = new System.Drawing.Bitmap(boolCommand.ImageTrue);
            }
        }

        public override bool Enabled
        {
            get
            {
                return this.m_Command.Enabled;
            }
            set // do nothing
            {
            }
        }
            
        public ICommand Command
        {
            get{return this.m_Command;}
        }
	}
}
