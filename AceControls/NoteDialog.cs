/*
 * Shows an item's note text in a topmost, right-to-left window that wraps a single NoteControl and
 * takes its own size from that control.
 */
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

using Lanralin;
using Lanralin.Core;

using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	public class NoteDialog : System.Windows.Forms.Form
	{
        #region Ctor

        public NoteDialog(string noteText, ItemInfo item)
        {
            // Turns the loaded bitmap into an icon handle so it can serve as the window icon.
            Icon icon = Icon.FromHandle(((Bitmap)ImageLoader.Load("2020.png")).GetHicon());
            Icon = icon;
            Text = "      הערה לנייר ";
            
            // A null item throws here; the title is the fixed text followed by the item's name and
            // symbol.
            Text += item.Name + " " + item.Symbol;
            RightToLeft = RightToLeft.Yes;

			m_NoteControl = new NoteControl(noteText);
			// The form is sized before docking, so it fits the control's initial size.
			this.Width = m_NoteControl.Width + 8;
			this.Height = m_NoteControl.Height + 28;
			m_NoteControl.Dock = DockStyle.Fill;
            this.Controls.Add(m_NoteControl);
            TopMost = true;
            StartPosition = FormStartPosition.WindowsDefaultLocation;
        }
		#endregion

        #region State

		private NoteControl m_NoteControl;
     
		#endregion

        #region Events
		#endregion

        #region Methods
		#endregion

		#region Properties
		#endregion
	}
}
