/*
 * Wraps one notebook window as a saveable view within a zone, keeping its Bounds separately so the
 * window can be hidden, shown again and moved through undoable commands. Once a notebook is
 * attached, the view listens to its move, resize, caption and closing events, and the
 * WindowEventsEnabled flag gates those handlers so that programmatic changes, as in Show, are not
 * recorded as user moves. Closing is routed through the application's close option and the command
 * manager, which removes the view through InternalRemoveWindowView. The owning view collection and
 * zone are found lazily by searching the application's zones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.Media;


using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;
using Infragistics.Win.UltraWinTabs;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MziNotebookView saveable (via LoadFromElement) object
	/// </summary>
	[AceView("MziNotebook")]
	public class MziNotebookView : MziObject
	{
		public override string ToString()
		{
			// With no notebook attached a localized placeholder is returned; Caption falls back to
			// this text as well.
			if (m_MziNotebook == null)
				return Locale.GetString("ריק");
			
			return m_MziNotebook.Text;
		}

		// helpers
		private bool m_WindowEventsEnabled;
		public bool WindowEventsEnabled
		{
			get { return m_WindowEventsEnabled; }
			set { m_WindowEventsEnabled = value; }
		}

		private MziNotebook m_MziNotebook;

		// (there can be only 1 per mziNotebook view)
		[Saveable]
		public virtual MziNotebook MziNotebook
		{
			get
			{
				return m_MziNotebook;
			}
			set
			{
				// The notebook can be attached once: null or the same notebook is ignored, and a
				// different notebook after the first is only logged, so the event handlers are
				// never wired twice.
				if (value == null || value == m_MziNotebook)
					return;

				if (m_MziNotebook != null)
				{
					Logger.WriteInfo("It is not allowed to change the {0} property after it was set",
						"MziNotebook");
					return;
				}

				m_MziNotebook = value;
				// Bounds start from the notebook's current bounds, so a Show before any recorded
				// move puts the window back where it was when attached.
				m_Bounds = m_MziNotebook.Bounds;

				// hook into events
				m_MziNotebook.Resize += new EventHandler(HandleLocationChange);
				m_MziNotebook.Move += new EventHandler(HandleLocationChange);
				m_MziNotebook.CaptionChanged += new EventHandler(HandleMziNotebookCaptionChanged);
				m_MziNotebook.Closing += new CancelEventHandler(HandleMziNotebookClosing);

				WindowEventsEnabled = true;
			}
		}

		public void Close()
		{
			// A notebook that still belongs to some zone is only hidden; only one with no zones
			// left is unhooked, disposed and detached, after which the view has no notebook.
			if (m_MziNotebook.Zones.Count > 0)
			{
				Hide();
				return;
			}

			WindowEventsEnabled = false;
			m_MziNotebook.Resize -= new EventHandler(HandleLocationChange);
			m_MziNotebook.Move -= new EventHandler(HandleLocationChange);
			m_MziNotebook.CaptionChanged -= new EventHandler(HandleMziNotebookCaptionChanged);
			m_MziNotebook.Closing -= new CancelEventHandler(HandleMziNotebookClosing);
			m_MziNotebook.Dispose();
			m_MziNotebook = null;
		}

		// helper
		[GlobalizedDisplayName("מיקום הלשוניות")]
		[GlobalizedCategory("Properties")]
		public TabOrientation TabOrientation
		{
			get
			{
				// Without a notebook the getter reports BottomRight and the setter does nothing,
				// so the value is not kept.
				if (MziNotebook == null)
					return TabOrientation.BottomRight;

				return MziNotebook.TabOrientation;
			}
			set
			{
				if (MziNotebook == null)
					return;

				MziNotebook.TabOrientation = value;
			}
		}

		protected bool IsInCurrentZone()
		{
			// True only when the owning view collection is found and belongs to the currently
			// selected zone.
			MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
			if (MziNotebookViewCollection == null)
				return false;
			if (MziNotebookViewCollection.MziZone != zone)
				return false;

			return true;
		}

		// Handles the notebook closing (and asks the user)
		virtual protected void HandleMziNotebookClosing(object sender, CancelEventArgs e)
		{
			// The application's bar notebook closes without any handling here.
			if (m_MziNotebook == MziGui.Application.AceBar)
				return;

			MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
			if (!zone.WindowViewCollection.Contains(this))
			{
				return; // will arrive here as well after the notebook is actually closed
			}


			AllowWindowClose allow = MziGui.Application.Options.AllowWindowClose;

			// detail windows can always close
			if (m_MziNotebook != null && m_MziNotebook.IsDetailsWindow)
			{
				// Details windows skip the close option: the view is removed right away and the
				// form close itself is cancelled.
				InternalRemoveWindowView();
				e.Cancel = true;
				return;
			}
			if (allow == AllowWindowClose.No)
			{
				e.Cancel = true;
				SystemSounds.Exclamation.Play();
				return;
			}
			else if (allow == AllowWindowClose.Prompt)
			{
				ObjectBrowser browser = MziGui.Application.ObjectBrowser;
				bool visible = browser.Visible;
				browser.Hide();

				string text = "בחר את האפשרות הרצויה:";
				string caption = "אשר סגירת דפדפת";

				AceMessageBoxResult result;

				// don't show Exit if we're the only window to close
				if (zone.WindowViewCollection.Count > 1)
				{
					string[] buttonTexts = new string[]
					{
						"צא מהתוכנה",
						"סגור דפדפת זו",
						"ביטול"
					};

					// With several windows in the zone the user chooses from three custom button
					// texts with Cancel as default; with only this window the result is forced to
					// Yes, which exits the application.
					result = AceMessageBox.Show(
						sender as IWin32Window,
						AceMessageBoxButtons.YesNoCancel,
						buttonTexts, AceMessageBoxResult.Cancel,
						caption, text);

				}
				else
					result = AceMessageBoxResult.Yes;

				// process result

				if (result == AceMessageBoxResult.Cancel)
				{
					// The object browser, hidden before the prompt, is shown again only if it was
					// visible beforehand.
					e.Cancel = true;
					if (visible)
						browser.Show();
					return;
				}

				if (result == AceMessageBoxResult.Yes)
				{
					// Yes exits the application; No falls through to the same path taken by close
					// options other than No and Prompt.
					MziGui.Application.Exit();
					return;
				}
			}

			// This is the case where we closed the window.

			// but, if WindowEvents are turned off - we're closing 
			// after exit - don't register to avoid locking in undo
			if (!WindowEventsEnabled)
				return;

			// stop registering events
			e.Cancel = true;

			// The form close is cancelled so the notebook stays alive, events are turned off when
			// the view is in the selected zone, and removal is left to the RemoveWindowViewCommand
			// added to the undo list.
			if (IsInCurrentZone())
			{
				WindowEventsEnabled = false;
			}

			// add it to the undo 
			ICommand command = new RemoveWindowViewCommand(this);
			MziGui.Application.AceCommandManager.AddToUndoList(command, true);
		}

		/// <summary>
		/// called from RemoveWindowViewCommand
		/// </summary>
		public void InternalRemoveWindowView()
		{
			// Removes this view only from the selected zone's collection, and only when it belongs
			// to that zone; otherwise the call does nothing.
			if (!IsInCurrentZone())
			{
				return;
			}

			MziGui.Application.ZoneCollection.SelectedZone.WindowViewCollection.Remove(this);
		}

		private void HandleLocationChange(Object sender, EventArgs e)
		{
			if (!WindowEventsEnabled)
				return;

			IApplication app = MziGui.Application;

			MziZone zone = app.ZoneCollection.SelectedZone;
			if (MziNotebookViewCollection == null)
				return;

			if (MziNotebookViewCollection.MziZone != zone)
				return;

			// report direct x and y moves and resizes
			if (!Bounds.Equals(m_MziNotebook.LastKnownBounds))
			{
				// When the notebook's LastKnownBounds differ from the stored Bounds, a
				// MoveWindowCommand from old to new is recorded and Bounds is updated, so a repeat
				// event with unchanged bounds records nothing. Example: a move from (0,0,400,300)
				// to (50,0,400,300) records one command, then Bounds equals the new rectangle.
				ICommand command = new MoveWindowCommand(this, Bounds, m_MziNotebook.LastKnownBounds);
				app.AceCommandManager.AddToUndoList(command, false);

				Bounds = m_MziNotebook.LastKnownBounds;
			}
		}

		private void HandleMziNotebookCaptionChanged(object sender, EventArgs e)
		{
			if (!WindowEventsEnabled)
				return;

			MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
			if (MziNotebookViewCollection == null)
				return;

			if (MziNotebookViewCollection.MziZone != zone)
				return;
		}

		private Rectangle m_Bounds;
		[Saveable]
		public Rectangle Bounds
		{
			get
			{
				return m_Bounds;
			}
			set
			{
				m_Bounds = value;
			}
		}


		/// <summary>
		/// Shows the notebook view
		/// </summary>
		/// <param name="zone">the zone that corresponds to the view -
		/// not really needed</param>
		public void Show(MziZone zone)
		{
			if (m_MziNotebook == null)
			{
				Logger.WriteInfo("m_MziNotebook is null");
				return;
			}

			// Events are off while bounds and visibility are set, so the resulting Move and Resize
			// events are not recorded as user moves.
			WindowEventsEnabled = false;

			m_MziNotebook.Bounds = m_Bounds;
			m_MziNotebook.Visible = true;

			WindowEventsEnabled = true;
		}


		public void Restore()
		{
			// The window is set to Normal first so the stored Bounds take effect, and bounds are
			// assigned only when they differ.
			m_MziNotebook.WindowState = FormWindowState.Normal;
			if (!m_MziNotebook.Bounds.Equals(Bounds))
				m_MziNotebook.Bounds = Bounds;

			m_MziNotebook.Visible = true;
			m_MziNotebook.BringToFront();
		}

		/// <summary>
		/// Hides the form inside, keeping Bounds for future displaying
		/// </summary>
		public void Hide()
		{
			if (m_MziNotebook == null)
			{
				Logger.WriteInfo("m_MziNotebook is null");
				return;
			}

			IApplication app = MziGui.Application;

			// Bounds are captured from LastKnownBounds only while the window is visible, so hiding
			// an already hidden window keeps the earlier bounds.
			if (m_MziNotebook.Visible)
			{
				Bounds = m_MziNotebook.LastKnownBounds;
				m_MziNotebook.Visible = false;
			}
		}

		public FormWindowState WindowState
		{
			get
			{
				if (MziNotebook == null)
					return FormWindowState.Normal;

				return MziNotebook.WindowState;
			}
		}

		private string m_Caption;
		[GlobalizedDisplayName("כותרת")]
		[GlobalizedCategory("Properties")]
		[Saveable]
		public string Caption
		{
			get
			{
				// The getter prefers the notebook's caption; the setter ignores null or empty
				// text, stores the value, and only pushes it to the notebook and raises a change
				// when a notebook is attached.
				if (MziNotebook != null)
					return MziNotebook.Caption;

				return ToString();
			}
			set
			{
				if (string.IsNullOrEmpty(value))
					return;

				m_Caption = value;
				if (MziNotebook == null)
					return;

				MziNotebook.Caption = value;

				OnPropertyChanged();
			}
		}

		// commands -------------------------------------------------

		public override List<ICommand> GetCurrentCommands(object caller)
		{
			List<ICommand> commands = new List<ICommand>();

			// Returns a new list copying the base class commands for this object, or an empty list
			// when the base returns null.
			List<ICommand> parentCommands = base.GetCurrentCommands(this);
			IApplication app = MziGui.Application;
			if (parentCommands != null)
			{
				foreach (ICommand command in parentCommands)
				{
					commands.Add(command);
				}
			}
			
			
			return commands;
		}

		public void ShowProperties()
		{
			MziGui.Application.ShowPropertiesForObject(this);
		}

		private MziNotebookViewCollection m_MziNotebookViewCollection;
		public MziNotebookViewCollection MziNotebookViewCollection
		{
			get
			{
				// The owning collection is searched across all zones and cached once found; if
				// none contains this view, diagnostics are logged, null is returned, and the
				// search repeats on the next access.
				if (m_MziNotebookViewCollection == null)
				{
					MziZoneCollection zones = MziGui.Application.ZoneCollection;
					foreach (MziZone zone in zones)
					{
						MziNotebookViewCollection coll = zone.WindowViewCollection;
						if (coll.Contains(this))
						{
							m_MziNotebookViewCollection = coll;
							break;
						}
					}

					if (m_MziNotebookViewCollection == null)
					{
						AceLogger.WriteError("Could not find a notebook view collection for notebook view {0} ({1})",
							this.Id, this.MziNotebook.Id);
						foreach (MziZone zone in zones)
						{
							Logger.WriteInfo("Checked in zone {0} '{1}' which contains the following notebooks:", zone.Id, zone.Caption);
							MziNotebookViewCollection coll = zone.WindowViewCollection;
							foreach (MziNotebookView v in coll)
							{
								Logger.WriteInfo("notebook '{0}'", v.Id);
							}
							if (coll.Contains(this))
							{
								Logger.WriteInfo("contains me");
							}
							else
							{
								Logger.WriteInfo("does not contain me");
							}
						}
					}
				}

				return m_MziNotebookViewCollection;
			}
		}

		[GlobalizedDisplayName("דפים")]
		[AceObject]
		public MziPageViewCollection PageCollection
		{
			get
			{
				if (MziNotebook == null)
					return null;

				return MziNotebook.PageViewCollection;
			}
		}

		public void Move(Rectangle newBounds)
		{
			if (MziNotebook == null)
				return;

			// Stores the new bounds and then calls Restore, which applies them, shows the window
			// and brings it to front; no undo command is recorded.
			Bounds = newBounds;
			Restore();
		}

		public void MaximizeInScreen()
		{
			if (MziNotebook == null)
				return;

			// The target is the working area of the screen the notebook is on, indexed into
			// Screen.AllScreens; a command is added only when Bounds differ, and this method
			// itself leaves Bounds unchanged.
			int screenId = Window.GetScreenId(MziNotebook);
			Rectangle workingArea = Screen.AllScreens[screenId].WorkingArea;

			IApplication app = MziGui.Application;

			if (!Bounds.Equals(workingArea))
			{
				ICommand command = new MoveWindowCommand(this, Bounds, workingArea);
				app.AceCommandManager.AddToUndoList(command, true);
			}
		}

		public MziNotebookView Clone()
		{
			// Clones the notebook, then copies bounds, caption and tab orientation; the notebook
			// setter first takes the clone's own bounds, and Bounds is then overwritten with this
			// view's.
			MziNotebookView windowView = new MziNotebookView();
			MziNotebook _window = MziNotebook.Clone();
			windowView.MziNotebook = _window;
			windowView.Bounds = Bounds;
			windowView.Caption = Caption;
			windowView.TabOrientation = TabOrientation;

			return windowView;
		}

		public static MziNotebookView GetMziNotebookView(MziNotebook window)
		{
			// Looks only in the first zone the notebook belongs to, returning null when it has no
			// zones or no view there holds it.
			ReadOnlyCollection<MziZone> zones = window.Zones;
			if (zones.Count == 0)
				return null;

			foreach (MziNotebookView windowView in zones[0].WindowViewCollection)
			{
				if (windowView.MziNotebook == window)
					return windowView;
			}
			return null;
		}

		public MziNotebookView()
		{
		}
	}
}
