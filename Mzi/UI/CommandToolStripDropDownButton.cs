/*
 * A toolbar drop-down button that mirrors an ICommand like CommandToolStripButton and lists the
 * command's sub-commands as menu items. Items are built once in the constructor and rebuilt from
 * SubCommands each time the drop-down opens, so changes to the command's list show up on the next
 * open. Enabled reads the command directly.
 */
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace.Util;

    /// <summary>
	/// Inheritor of ToolStripDropDownButton with the ability to hook for command.
	/// </summary>
    public class CommandToolStripDropDownButton: ToolStripDropDownButton
    {
        private ICommand m_Command;

        public CommandToolStripDropDownButton(ICommand command)
        {
            this.m_Command = command;
            if (command.Image != null)
				this.Image = new System.Drawing.Bitmap(command.Image);

            this.Text = command.Caption;
            this.Visible = command.Visible;
            this.Enabled = command.Enabled;

			if (command.Image == ImageLoader.DefaultImage || command.Image == null)
            {
                if (!string.IsNullOrEmpty(this.Text))
                    this.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
                else
                    this.DisplayStyle = MziGui.Application.Options.CommandsDisplayStyle;
			}
            else
            {
                this.DisplayStyle = MziGui.Application.Options.CommandsDisplayStyle;
            }

            this.DropDownOpening += new EventHandler(CommandToolStripDropDownButton_DropDownOpening);
            command.EnabledChanged += delegate (object sender, EventArgs e) {Enabled = command.Enabled;};
            command.VisibleChanged += delegate (object sender, EventArgs e) {this.Visible = command.Visible;};

			// Builds the first item list; DropDownOpening replaces it before every display.
			foreach (ICommand subCommand in this.m_Command.SubCommands)
            {
				this.DropDownItems.Add(new CommandToolStripMenuItem(subCommand));
            }
        }

        /// <summary>
        /// The rebuilt items take their colors from the first existing item, or from the button's
        /// own colors when the list is empty. For example, if the first item had been given a dark
        /// back color, every new item gets that same back and fore color.
        /// </summary>
        private void CommandToolStripDropDownButton_DropDownOpening(object sender, EventArgs e)
        {
            System.Drawing.Color bgColor = this.BackColor;
            System.Drawing.Color fontColor = this.ForeColor;

            if (this.DropDownItems.Count > 0)
            {
                fontColor = this.DropDownItems[0].ForeColor;
                bgColor = this.DropDownItems[0].BackColor;
            }

			// Clearing and re-adding picks up any change to SubCommands since the last open.
			// Separator commands become ToolStripSeparator items and all others become
			// CommandToolStripMenuItem.
			this.DropDownItems.Clear();
            foreach (ICommand subCommand in this.m_Command.SubCommands)
            {
                ToolStripItem item;

                if (subCommand as AceSeparatorCommand != null)
                    item = new ToolStripSeparator();
                else
					item = new CommandToolStripMenuItem(subCommand);
                item.ForeColor = fontColor;
                item.BackColor = bgColor;
				this.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Assignments to DisplayStyle are discarded; the getter returns the base class value.
        /// </summary>
        public override System.Windows.Forms.ToolStripItemDisplayStyle DisplayStyle
        {
            get
            {
                return base.DisplayStyle;
            }
            set
            {
            }
        }

        /// <summary>
        /// Only the getter is overridden, and it reports the command's state rather than a stored
        /// value.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                return this.m_Command.Enabled;
            }
        }
            
        protected ICommand Command
        {
            get{return this.m_Command;}
        }
	}
}
