/*
 * A toolbar button that mirrors an ICommand. It copies the command's image, caption, visibility
 * and enabled state, runs Execute on click, and follows the command's EnabledChanged and
 * VisibleChanged events. Enabled is overridden to read the command directly, so it reflects the
 * command's state even when no event fires.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;

    /// <summary>
	/// Inheritor of ToolStripButton with the ability to hook for command.
	/// </summary>
    public class CommandToolStripButton: ToolStripButton
    {
        private ICommand m_Command;

        public CommandToolStripButton(ICommand command)
        {
            m_Command = command;
            // The image is copied into a new Bitmap, so the button does not share the command's
            // Image instance.
            if (command.Image != null) 
                this.Image = new System.Drawing.Bitmap(command.Image);
            
                this.Visible = command.Visible;
            this.Enabled = command.Enabled;
            this.Text = command.Caption;

            // A command with no image, or only the default image, shows text when it has a
            // caption. A real image, or neither image nor caption, uses CommandsDisplayStyle from
            // the application options.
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

            this.Click += delegate (object sender, EventArgs e){this.m_Command.Execute();};
            command.EnabledChanged += delegate (object sender, EventArgs e) {Enabled = command.Enabled;};
            command.VisibleChanged += delegate (object sender, EventArgs e) {this.Visible = command.Visible;};
        }

        public override bool Enabled
        {
            get
            {
                return this.m_Command.Enabled;
            }
        }
            
        protected ICommand Command
        {
            get {return this.m_Command;}
        }

        /// <summary>
        /// Clears the command reference when disposing so the button no longer holds the command.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.m_Command != null)
                    this.Click -= delegate(object sender, EventArgs e) { this.m_Command.Execute(); };

                this.m_Command = null;
            }

            base.Dispose(disposing);
        }
	}
}
