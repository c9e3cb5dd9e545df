/*
 * Abstract base that stores a command's caption, image, toolbar name and enabled and visible
 * flags, leaving Execute and UnExecute to subclasses. Enabled and Visible start true, and their
 * setters notify subscribers such as toolbar buttons that mirror the command's state. Caption can
 * only be set within the assembly, so subclasses here assign it in their constructors.
 */
using System;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
    using Solvelin.Ace;
    using Solvelin.Ace.Util;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Base for undoable commands; CanUndo is true unless overridden. The setters raise change
    /// events only when the value differs.
    /// </summary>
    public abstract class BasicCommand: Solvelin.Ace.ICommand
	{
        private string m_Caption;
        private bool m_Enabled = true;
        private bool m_Visible = true;
		private Image m_Image;
        private string m_ToolbarName;

        /// <summary>
        /// The parameterless form leaves the caption empty and the image null.
        /// </summary>
        protected BasicCommand(): this(string.Empty) {}

        /// <summary>
        /// The one-argument form leaves the image and the toolbar name null.
        /// </summary>
        public BasicCommand(string caption)
		{
			this.m_Caption = caption;
        }

        public BasicCommand(string caption, Image image)
        {
            this.m_Caption = caption;
			this.m_Image = image;
        }
        
        public virtual bool Enabled
        {
			get {return this.m_Enabled;}
            set
            {
                if (this.m_Enabled == value) 
                    return;

                this.m_Enabled = value;
                // The field is assigned before the event fires, so handlers that read Enabled see
                // the new value.
                if (this.EnabledChanged != null)
                    this.EnabledChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler EnabledChanged;

        public string Caption
        {
			get {return this.m_Caption;}
            internal set { this.m_Caption = value; }
        }

		public virtual Image Image
        {
			get {return this.m_Image;}
			set {this.m_Image = value;}
        }

        public virtual bool CanUndo
        {
            get {return true;}
        }

        /// <summary>
        /// Null means no sub-commands; a command shown as a drop-down button must override this to
        /// return a list.
        /// </summary>
        public virtual List<ICommand> SubCommands
        {
            get {return null;}
        }

        public virtual bool Visible
        {
			get {return this.m_Visible;}
            set
            {
                if (value == this.m_Visible)
                    return;

				this.m_Visible = value;
                if (this.VisibleChanged != null)
                    this.VisibleChanged(this, EventArgs.Empty);
            }
        }
        
        public event EventHandler VisibleChanged;

        public abstract void Execute();

        public abstract void UnExecute();

        /// <summary>
        /// Null unless a caller assigns it; nothing in this class sets it.
        /// </summary>
        public string ToolbarName
        {
            get { return this.m_ToolbarName; }
            set { this.m_ToolbarName = value; }
        }
    }
}
