using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;


namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MaxMziNotebookView saveable (almost) object
	/// </summary>
	public class MaxMziNotebookView : MziNotebookView
	{
		public MaxMziNotebookView()
		{
		}

		private bool m_ForceClose;
		/// <summary>
		/// Sets the flag first so the close handler lets this close through instead of restoring.
		/// </summary>
		public void ForceClose()
		{
			m_ForceClose = true;
			MziNotebook.Close();
		}

		public override MziNotebook MziNotebook
		{
			get
			{
				return base.MziNotebook;
			}
			set
			{
				base.MziNotebook = value;

				// Override the notebook's behavior, for max windows - no minimize
				if (MziNotebook != null)
				{
					MziNotebook.MinimizeBox = false;
					MziNotebook.FormBorderStyle = FormBorderStyle.None;
				}
			}
		}

		// Handles the notebook closing
		protected override void HandleMziNotebookClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// a normal close restores the maximized control instead
			if (!m_ForceClose)
			{
				e.Cancel = true;
				MziGui.RestoreMaximizedMziControl();
				return;
			}

			// The flag is reset so only one close per ForceClose call goes through.
			m_ForceClose = false;

			// don't register
			if (!WindowEventsEnabled)
				return;
			
			// stop registering events
			e.Cancel = true;

			if (IsInCurrentZone())
			{
				WindowEventsEnabled = false;
			}

			// remove it - since this is a keep maximized window - no undo registration
			InternalRemoveWindowView();
		}
	}
}
