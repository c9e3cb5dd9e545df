/*
 * Groups notebook views under a caption and an image, and only the zone selected in the
 * application's zone collection keeps its windows shown and active. Inserting a view into the
 * zone's collection places it on the less used of the first two screens, registers its notebook
 * with the application and raises an added-to-zone event. Removing a view closes it between a
 * removing event and a removed event. Context-menu commands from ShowMenu come back through
 * MenuClick and dispatch to rename, image change, copy, removal, tiling, screen switching and
 * window creation. Several of these run as undo commands instead of editing the collection
 * directly, and AdjustLayoutToScreen rescales saved window bounds onto the current screens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Lanralin;
using Solvelin.Ace.Util;
using Infragistics.Win;
using Infragistics.Win.UltraWinTabs;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Provides support for Zone, name, image and list of MziNotebookCollection
	/// </summary>
	[TypeConverter(typeof(MziZoneTypeConverter))]
	[DefaultProperty("Caption")]
	[AceObjectImage("Solvelin.Ace.UI.Resources.zones.png;Mzi")]
	// If any member is added to this class please add the value to the clone method
	public class MziZone : MziGuiObject
	{
		[DllImport("kernel32.dll")]
		static extern uint GetTempPath(uint nBufferLength,
		   [Out] StringBuilder lpBuffer);

		string m_Caption;
		Image m_Image;
		/// <summary>
		/// The constructor attaches handlers to this collection, so every insert or remove on it
		/// runs the placement and close logic below, including the adds made by Copy and Clone.
		/// </summary>
		MziNotebookViewCollection m_WindowCollection = new MziNotebookViewCollection();

		/// <summary>
		/// Default constructor
		/// </summary>
		public MziZone()
			: this(null, null)
		{
		}


		/// <summary>
		/// Counter used in numbered copy captions. It starts at 2, rises each time a candidate copy
		/// caption already exists, and belongs to this zone instance, so numbers continue across
		/// repeated copies of the same zone.
		/// </summary>
		private int m_copyZone = 2;

		#region Properties

		/// <summary>
		/// An empty or null caption gets a numbered default from the static ZoneCount, which is
		/// incremented only in that case; Copy and Clone pass this zone's caption, which the setter
		/// keeps non-empty once the constructor has filled it, so they use no number.
		/// </summary>
		internal MziZone(string caption, Image image)
		{
			if (string.IsNullOrEmpty(caption))
			{
				m_Caption = "אזור " + ZoneCount++;

			}
			else
			{
				m_Caption = caption;
			}

			if (image == null)
			{
				m_Image = ImageLoader.Load("Solvelin.Ace.UI.Resources.zones.png;Mzi");
			}
			else
			{
				m_Image = image;
			}
			// InternalRemove detaches these handlers again before the zone leaves the zone
			// collection.
			m_WindowCollection.AfterInsert += m_WindowCollection_AfterInsert;
			m_WindowCollection.AfterRemove += m_WindowCollection_AfterRemove;
		}

		/// <summary>
		/// The removing event is raised before the view closes and the removed event after it, so
		/// listeners see the notebook both while it is still open and once it is closed.
		/// </summary>
		private void m_WindowCollection_AfterRemove(object sender, CollectionEventArgs<MziNotebookView> e)
		{
			MziGui.OnAceApplicationEvent(AceApplicationEventType.WindowRemovingFromZone, e.Item.MziNotebook, this);
			e.Item.Close();
			MziGui.OnAceApplicationEvent(AceApplicationEventType.WindowRemovedFromZone, e.Item.MziNotebook, this);
		}

		/// <summary>
		/// Counts the views whose notebook reports the given screen id and skips views without a
		/// notebook; the insert handler uses it only to compare screens 0 and 1.
		/// </summary>
		int GetWindowCountAtScreen(int id)
		{
			int count = 0;
			foreach (MziNotebookView aWv in WindowViewCollection)
			{
				if (aWv.MziNotebook != null && aWv.MziNotebook.GetScreenId() == id)
				{
					count++;
				}
			}

			return count;
		}

		private void m_WindowCollection_AfterInsert(object sender, CollectionEventArgs<MziNotebookView> e)
		{
			MziNotebookView aceWindowView = e.Item;
			// With a single screen, the primary working area is used.
			Rectangle objectBounds = Screen.PrimaryScreen.WorkingArea;
			if (Screen.AllScreens.Length > 1)
			{
				int winOnScreen1 = GetWindowCountAtScreen(0);
				int winOnScreen2 = GetWindowCountAtScreen(1);
				Screen selectedScreen = Screen.PrimaryScreen;
				// Picks the screen holding fewer windows. For example, 3 windows on screen 0 and 1
				// on screen 1 selects screen 1; on a tie such as 2 and 2, neither branch runs and
				// the primary screen stays selected.
				if (winOnScreen1 > winOnScreen2)
				{
					selectedScreen = Screen.AllScreens[1];
				}
				if (winOnScreen2 > winOnScreen1)
				{
					selectedScreen = Screen.AllScreens[0];
				}
				objectBounds = selectedScreen.WorkingArea;
			}

			// Only a view that arrives without a notebook gets a fresh one sized to the chosen
			// working area, so the screen choice above matters only here; a view with a notebook
			// keeps its own bounds.
			if (aceWindowView.MziNotebook == null)
			{
				MziNotebook notebook = new MziNotebook();
				aceWindowView.MziNotebook = notebook;

				notebook.Bounds = objectBounds;
				notebook.DetailsType = DetailsWindowType.None;
			}

			MziNotebook window = aceWindowView.MziNotebook;

			IApplication application = MziGui.Application;
			MziNotebookCollection windowCollection = application.WindowCollection;
			// The Contains check keeps a notebook shared by several views, as Copy produces, from
			// being listed twice in the application's window collection.
			if (!windowCollection.Contains(window))
			{
				windowCollection.Add(window);
			}

			MziZoneCollection zoneCollection = application.ZoneCollection;
			// Windows added to a zone that is not selected stay hidden until that zone is
			// activated.
			if (this == zoneCollection.SelectedZone)
			{
				window.Visible = true;
			}

			MziGui.OnAceApplicationEvent(AceApplicationEventType.WindowAddedToZone, window, this);
		}

		public override string ToString()
		{
			return m_Caption;
		}

		/// <summary>
		/// Gets or sets the name of the zone
		/// </summary>
		[Saveable]
		[GlobalizedDisplayName("כותרת")]
		[GlobalizedCategory("Properties")]
		public string Caption
		{
			get
			{
				return m_Caption;
			}
			set
			{
				// Empty or null values are ignored, so the caption can never be cleared through
				// this setter.
				if (string.IsNullOrEmpty(value))
				{
					return;
				}

				// The caption has not been changed so ignore the assignment request
				if (m_Caption == value)
				{
					return;
				}

				m_Caption = value; ;
				// Raised only when the caption actually changes.
				OnPropertyChanged();
			}
		}


		/// <summary>
		/// Gets collection of MziNotebookCollection
		/// </summary>
		[Saveable]
		[AceObject]
		public MziNotebookViewCollection WindowViewCollection
		{
			get
			{
				return m_WindowCollection;
			}
		}

		/// <summary>
		/// Gets or sets the image of the zone
		/// </summary>
		[GlobalizedDisplayName("תמונה")]
		[GlobalizedCategory("Properties")]
		[Saveable]
		[DefaultValue("Solvelin.Ace.UI.Resources.zones.png;Mzi")]
		public Image Image
		{
			get
			{
				return m_Image;
			}
			set
			{

				// The image has not been changed so ignore the assignment request
				if (m_Image != null && m_Image.Equals(value))
				{
					return;
				}

				// While the current image is null, every assignment raises a change, even
				// assigning null again.
				m_Image = value;

				OnPropertyChanged();
			}
		}
		#endregion

		/// <summary>
		/// Make a deep copy of the zone
		/// </summary>
		/// <returns>A copy of this zone</returns>
		public MziZone Copy()
		{
			// Creates only new views: each copy holds the same MziNotebook object and bounds as
			// its source. Clone, by contrast, clones every view.
			MziZone zone = new MziZone(Caption, Image);

			foreach (MziNotebookView awv in m_WindowCollection)
			{
				MziNotebookView copyAceWindowView = new MziNotebookView();
				copyAceWindowView.MziNotebook = awv.MziNotebook;
				copyAceWindowView.Bounds = awv.Bounds;
				// Adding runs AfterInsert, which leaves the shared notebook's bounds alone and
				// does not add it to the application's window list a second time.
				zone.WindowViewCollection.Add(copyAceWindowView);
			}

			return zone;
		}


		/// <summary>
		/// Shows views in collection order up to MaxAllowedNotebooks and removes the rest from the
		/// zone, except the view whose notebook holds the maximized control, which is always shown.
		/// Example: with a limit of 4 and 6 views, the maximized one at index 5, indices 0–3 and 5
		/// are shown and index 4 is removed.
		/// </summary>
		public void Activate()
		{
			MziNotebookView ignoreWindow = null;
			Control maxControl = MziGui.MaximizedControl as Control;
			if (maxControl != null)
			{
				MziNotebook win = MziNotebook.GetWindow(maxControl);
				if (win != null)
				{
					ignoreWindow = MziNotebookView.GetMziNotebookView(win);
				}
			}

			// Removals are collected first and applied afterwards, so the indexed loop runs over a
			// collection that does not shift under it; each removal then fires AfterRemove, which
			// closes the view.
			MziNotebookViewCollection deleteList = new MziNotebookViewCollection();
			for (int i = 0; i < m_WindowCollection.Count; ++i)
			{
				MziNotebookView awv = m_WindowCollection[i];
				if (awv == ignoreWindow || (i < MziGui.MaxAllowedNotebooks))
				{
					awv.Show(this);
				}
				else
				{
					deleteList.Add(awv);
				}
			}

			foreach (MziNotebookView awv in deleteList)
			{
				m_WindowCollection.Remove(awv);
			}
		}

		public void BringToFront(bool includeMinimized)
		{
			foreach (MziNotebookView aceWindowView in m_WindowCollection)
			{
				BringWindowToFront(aceWindowView, includeMinimized);
			}
		}

		/// <summary>
		/// Restores a minimized notebook only when includeMinimized is set, raises it, then moves
		/// it back inside the bounding box of all screens.
		/// </summary>
		public void BringWindowToFront(MziNotebookView aceWindowView, bool includeMinimized)
		{
			MziNotebook window = aceWindowView.MziNotebook;
			if (window == null)
			{
				return;
			}
			if (includeMinimized && window.WindowState == FormWindowState.Minimized)
			{
				window.WindowState = FormWindowState.Normal;
			}
			window.BringToFront();

			// Builds the rectangle that covers every screen. Example: two 1920x1080 screens at 0,0
			// and 1920,0 give X from 0 to 3840 and Y from 0 to 1080.
			int minX = int.MaxValue;
			int minY = int.MaxValue;
			int maxX = int.MinValue;
			int maxY = int.MinValue;

			foreach (var scr in System.Windows.Forms.Screen.AllScreens)
			{
				Rectangle r = scr.Bounds;
				if (r.Left < minX)
				{
					minX = r.Left;
				}
				if (r.Top < minY)
				{
					minY = r.Top;
				}
				if (r.Right > maxX)
				{
					maxX = r.Right;
				}
				if (r.Bottom > maxY)
				{
					maxY = r.Bottom;
				}
			}

			Point location = window.Location;

			// Right and bottom overflow is corrected first and left and top last, so a window
			// larger than the whole desktop ends up aligned to the left and top. Example: with
			// maxX 3840, an 800-wide window at X 3500 moves to X 3040.
			if (window.Right > maxX)
			{
				location.X = maxX - window.Width;
			}

			if (window.Bottom > maxY)
			{
				location.Y = maxY - window.Height;
			}

			if (location.X < minX)
			{
				location.X = minX;
			}

			if (location.Y < minY)
			{
				location.Y = minY;
			}
			window.Location = location;
		}

		/// <summary>
		/// Hides each view whose notebook is not also part of the currently selected zone, so
		/// notebooks shared with the selected zone stay visible; the zone collection calls it on
		/// the zone being left.
		/// </summary>
		public void Deactivate()
		{
			foreach (MziNotebookView aceWindowView in m_WindowCollection)
			{
				MziNotebook win = aceWindowView.MziNotebook;
				if (win != null)
				{
					if (!MziNotebook.IsInZone(win, MziGui.Application.ZoneCollection.SelectedZone))
					{
						aceWindowView.Hide();
					}
				}
			}
		}

		/// <summary>
		/// Builds one menu entry per view. Index 2, for example, gives the name GetWindows2 and the
		/// command GetWindows(2), matching the view position that the GetWindows case in MenuClick
		/// indexes.
		/// </summary>
		LanralinAttribsList GetWindows()
		{
			LanralinAttribsList list = new LanralinAttribsList();

			for (int i = 0; i < WindowViewCollection.Count; i++)
			{
				MziNotebookView w = WindowViewCollection[i];
				Dictionary<string, object> wnd = new Dictionary<string, object>();
				string nameCommand = string.Format("GetWindows{0}", i);
				string command = string.Format("GetWindows({0})", i);
				wnd.Add("name", nameCommand);
				wnd.Add("command", command);
				wnd.Add("text", w.Caption);


				list.Add(wnd);
			}
			return list;
		}

		/// <summary>
		/// Opens in an Image folder under the application data path and returns null for any result
		/// other than OK; MenuClick treats null as no change.
		/// </summary>
		Image BrowseForImage()
		{
			string startPath = Path.Combine(AceFile.Instance.AceAppData, "Image");
			System.Windows.Forms.OpenFileDialog dlg = new OpenFileDialog() { InitialDirectory = startPath };
			dlg.Title = "בחר תמונה";
			dlg.Filter = "תמונות|*.BMP;*.JPG;*.GIF;*.png;*.jpeg;*.tiff|" + "All files (*.*)|*.*";

			DialogResult result = dlg.ShowDialog();

			if (result != DialogResult.OK)
			{
				return null;
			}

			return ImageLoader.Load(dlg.FileName, true);
		}


		/// <summary>
		/// The selected zone and the other zones use different menu definitions, and MenuClick is
		/// passed as the callback for the chosen item.
		/// </summary>
		public void ShowMenu(Control c, Point at)
		{
			//
			// Choose the correct context menu
			//

			string menu = "OtherZone";

			if (this == MziGui.Application.ZoneCollection.SelectedZone)
			{
				menu = "CurrentZone";
			}
			// Show the context menu from the action dictionary

			LanralinMenuManager.Instance.ShowMenu(c, this, menu, at, new LanralinMenuManager.MenuClickDelegate(MenuClick));
		}


		/// <summary>
		/// Commands not handled in this switch fall through to the base class.
		/// </summary>
		public override void MenuClick(string component, string cmd, string parm)
		{
			if (string.IsNullOrEmpty(cmd))
			{
				return;
			}

			switch (cmd)
			{
				case "RenameZone":
					// The dialog's result goes through the Caption setter, so an empty result
					// leaves the name unchanged.
					Caption = MziGui.RenameDialogBox("שנה שם אזור", Caption);
					break;

				case "ChangeImage":
					Image newImage = BrowseForImage();
					if (newImage != null)
					{
						Image = newImage;
					}
					break;

				case "CopyZone":
					CopyZone();
					break;

				case "SaveZone":
					SaveZone();
					break;

				case "Remove":
					Remove();
					break;

				case "BringToFront":
					BringToFront(true);
					break;

				case "GetWindows":
					int winId = 0;
					// A non-numeric parameter does nothing; a numeric one indexes the view
					// collection directly.
					if (Int32.TryParse(parm, out winId))
						BringWindowToFront(m_WindowCollection[winId], true);
					break;

				case "AddWindow":
					// The parameter names a tab orientation, which AddWindow(string) parses.
					AddWindow(parm);
					break;

				case "TileVertically":
					TileVertically();
					break;

				case "TileHorizontally":
					TileHorizontally();
					break;

				case "SwitchScreens":
					SwitchScreens();
					break;

				case "SwitchTo":
					SwitchTo();
					break;

				case "Properties":
					MziGui.Application.ShowPropertiesForObject(this);
					break;

				default:
					base.MenuClick(component, cmd, parm);
					break;
			}
		}

		/// <summary>
		/// The same limit that AddWindow(string) checks before creating a notebook.
		/// </summary>
		public bool CanAddNotebook => WindowViewCollection.Count < MziGui.MaxAllowedNotebooks;

		public override List<ICommand> GetCurrentCommands(object caller)
		{
			return new List<ICommand>();
		}

		public void SwitchTo()
		{
			MziGui.Application.ZoneCollection.SelectedZone = this;
		}

		/// <summary>
		/// Unless forceRemove is set, the user is asked to confirm and the last remaining zone
		/// cannot be removed. The object browser is hidden while the message boxes are up.
		/// </summary>
		public void Remove(bool forceRemove = false)
		{
			IApplication application = MziGui.Application;
			MziZoneCollection zoneCollection = application.ZoneCollection;

			if (!forceRemove)
			{
				ObjectBrowser browser = MziGui.Application.ObjectBrowser;
				bool propVisible = browser.Visible;
				browser.Hide();
				if (zoneCollection.Count <= 1)
				{
					AceMessageBox.Show("אישור","לא ניתן למחוק אזור אחרון");
					return;
				}
				string mesg = "האם אתה בטוח שברצונך למחוק את אזור " + Caption + " ?";

				var result = AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "אישור", mesg);
				if (propVisible)
					browser.Show();

				if (result == AceMessageBoxResult.No)
				{
					return;
				}
			}

			// Finds this zone's position for the undo command; if the zone is not found, zoneIndex
			// ends equal to Count.
			int zoneIndex = 0;
			for (; zoneIndex < zoneCollection.Count; ++zoneIndex)
			{
				if (zoneCollection[zoneIndex] == this)
				{
					break;
				}
			}
			
			// Removal runs as a RemoveZoneCommand through the undo manager, which is given the
			// zone's index.
			RemoveZoneCommand command = new RemoveZoneCommand(this, zoneIndex);
			application.AceCommandManager.AddToUndoList(command, true);

			IList<MziZone> zones = zoneCollection;
			// Afterwards the first remaining zone becomes the selected one.
			if (zones.Count > 0)
			{
				zoneCollection.SelectedZone = zoneCollection[0];
			}
		}

		/// <summary>
		/// Removes the views through a copied array because removal changes the collection, and
		/// each removal fires AfterRemove, which closes the view. The handlers are then detached
		/// before the zone leaves the collection, so later changes to its views no longer close
		/// notebooks or raise zone events.
		/// </summary>
		public void InternalRemove()
		{
			MziZoneCollection zoneCollection = MziGui.Application.ZoneCollection;
			MziNotebookView[] arr = new MziNotebookView[WindowViewCollection.Count];
			WindowViewCollection.CopyTo(arr, 0);
			foreach (MziNotebookView window in arr)
			{
				WindowViewCollection.Remove(window);
			}
			m_WindowCollection.AfterInsert -= m_WindowCollection_AfterInsert;
			m_WindowCollection.AfterRemove -= m_WindowCollection_AfterRemove;
			zoneCollection.Remove(this);
		}

		/// <summary>
		/// Does nothing once the limit is reached. An unparseable orientation falls back to
		/// BottomLeft, and the window is created by a NewWindowCommand run through the undo
		/// manager.
		/// </summary>
		public void AddWindow(string tabs)
		{
			if (WindowViewCollection.Count >= MziGui.MaxAllowedNotebooks)
			{
				return;
			}

			TabOrientation orientation;
			if (!Enum.TryParse(tabs, out orientation))
			{
				orientation = TabOrientation.BottomLeft;
			}

			NewWindowCommand command = new NewWindowCommand(this, orientation);
			MziGui.Application.AceCommandManager.AddToUndoList(command, true);
		}

		/// <summary>
		/// Builds a new notebook that repeats the splitter layout of book's selected page, copying
		/// panel modes and bounds but not panel content. It also copies tab orientation, horizontal
		/// menu and bar ticker settings, and the new view takes its bounds and tab orientation from
		/// book's existing view.
		/// </summary>
		public void AddWindow(MziNotebook book)
		{
			MziNotebookView awv = null;
			if (book != null)
			{
				awv = MziNotebookView.GetMziNotebookView(book);
			}

			MziNotebookView awvN = new MziNotebookView();
			MziNotebook nb = new MziNotebook();
			nb.Bounds = book.Bounds;

			MziPage page = book.PageViewCollection.SelectedPageView.MziPage;
			MziPageView pv = new MziPageView();

			MultiSplitter oldSplit = page.MziMesh.RootPanel;

			MultiSplitter splitter = new MultiSplitter();
			splitter.BarWidth = oldSplit.BarWidth;
			splitter.SplitChildType = oldSplit.SplitChildType;
			splitter.Bounds = oldSplit.Bounds;
			MziPanelCollection cl = new MziPanelCollection();
			foreach (MziSplitterPanel panel in oldSplit.Children)
			{
				MziSplitterPanel newPanel = new MziSplitterPanel();
				newPanel.Mode = panel.Mode;
				newPanel.Bounds = panel.Bounds;

				cl.Add(newPanel);
			}

			// The panel collection is assigned while IgnoreResize is set and docking is off; both
			// are restored afterwards.
			splitter.IgnoreResize = true;
			var dockStyle = splitter.Dock;
			splitter.Dock = DockStyle.None;
			splitter.MziPanelCollection = cl;
			splitter.IgnoreResize = false;
			splitter.Dock = dockStyle;
			MziPage newPage = new MziPage(new MziMesh(splitter));

			newPage.ActiveStatus = true;
			newPage.ShowCommands = page.ShowCommands;
			pv.MziPage = newPage;
			nb.InternalAddPage(pv.MziPage, -1);
			nb.TabOrientation = book.TabOrientation;
			nb.HasHorizontalMenu = book.HasHorizontalMenu;
			MziNotebook.CopyBarTicker(book, nb);
			awvN.MziNotebook = nb;
			awvN.Bounds = awv.Bounds;
			awvN.TabOrientation = awv.TabOrientation;


			InternalAddWindow(awvN);
		}


		/// <summary>
		/// A null argument means a new empty view: adding it lets AfterInsert create and place its
		/// notebook, and the view then gets a first page. Afterwards every notebook in the zone is
		/// set active and the added notebook takes focus.
		/// </summary>
		public MziNotebookView InternalAddWindow(MziNotebookView aceWindowView)
		{
			bool first = (aceWindowView == null);

			MziZoneCollection zoneCollection = MziGui.Application.ZoneCollection;
			if (first)
			{
				aceWindowView = new MziNotebookView();
			}

			// Adding triggers AfterInsert, which is what gives a fresh view its notebook before
			// InternalAddPage is called on it.
			WindowViewCollection.Add(aceWindowView);
			aceWindowView.WindowEventsEnabled = true;

			if (first)
			{
				aceWindowView.MziNotebook.InternalAddPage(null, -1);
			}
			SetActiveStatus(true);
			aceWindowView.MziNotebook.Focus();
			return aceWindowView;
		}

		public void ShowProperties()
		{
			MziGui.Application.ShowPropertiesForObject(this);
		}


		/// <summary>
		/// Activating applies to every notebook; deactivating skips notebooks that also belong to
		/// the selected zone, so shared notebooks stay active.
		/// </summary>
		internal void SetActiveStatus(bool status)
		{
			foreach (MziNotebookView aceWindowView in m_WindowCollection)
			{
				MziNotebook w = aceWindowView.MziNotebook;
				if (w != null)
				{
					if (status || !MziNotebook.IsInZone(w, MziGui.Application.ZoneCollection.SelectedZone))
					{
						w.SetActiveStatus(status);
					}
				}
			}
		}

		/// <summary>
		/// Unlike SetActiveStatus, this applies to all pages of every notebook, with no exception
		/// for the selected zone.
		/// </summary>
		internal void SetActiveStatusComplete(bool status)
		{
			foreach (MziNotebookView aceWindowView in m_WindowCollection)
			{
				MziNotebook w = aceWindowView.MziNotebook;
				if (w != null)
				{
					w.SetActiveStatusAllPages(status);
				}
			}
		}

		/// <summary>
		/// Groups views by their notebook's screen and splits each screen's working area evenly
		/// among them in collection order: Vertical stacks them top to bottom, Horizontal places
		/// them side by side. Example: a 1920x1040 area with 3 views tiled vertically gives
		/// 1920x346 each at Y offsets 0, 346 and 692, and integer division leaves 2 pixels unused.
		/// </summary>
		public void Tile(TileDirection direction, bool createUndo)
		{
			MziNotebookViewCollection windows = WindowViewCollection;

			if (windows.Count == 0)
			{
				return;
			}

			if (createUndo)
			{
				ArrangeWindowsCommand command = new ArrangeWindowsCommand(this, direction);
				MziGui.Application.AceCommandManager.AddToUndoList(command, false);
			}

			Screen[] screens = Screen.AllScreens;
			List<MziNotebookView>[] byScreens = new List<MziNotebookView>[screens.Length];
			for (int i = 0; i < byScreens.Length; i++)
			{
				byScreens[i] = new List<MziNotebookView>();
			}

			foreach (MziNotebookView w in windows)
			{
				int id = w.MziNotebook.GetScreenId();
				byScreens[id].Add(w);
			}

			for (int i = 0; i < screens.Length; i++)
			{
				int wndOnScreeen = byScreens[i].Count;
				if (wndOnScreeen == 0)
				{
					continue;
				}
				Rectangle r = screens[i].WorkingArea;
				Size wndSize;
				if (direction == TileDirection.Vertical)
				{
					wndSize = new Size(r.Width, r.Height / wndOnScreeen);
				}
				else
				{
					wndSize = new Size(r.Width / wndOnScreeen, r.Height);
				}

				for (int j = 0; j < wndOnScreeen; j++)
				{
					MziNotebookView wnd = byScreens[i][j];

					if (direction == TileDirection.Vertical)
					{
						wnd.Bounds = new Rectangle(new Point(r.Left, r.Top + j * wndSize.Height), wndSize);
					}
					else
					{
						wnd.Bounds = new Rectangle(new Point(r.Left + j * wndSize.Width, r.Top), wndSize);
					}
					wnd.Show(this);
				}
			}
		}

		public void TileVertically()
		{
			Tile(TileDirection.Vertical, true);
		}

		/// <summary>
		/// Acts only with exactly two screens, moving every view to the other screen.
		/// </summary>
		public void SwitchScreens()
		{
			if (Screen.AllScreens.Length != 2)
			{
				return;
			}

			foreach (MziNotebookView aceWindowView in m_WindowCollection)
			{
				SwitchWindowScreen(aceWindowView);
			}
		}

		/// <summary>
		/// Shifts the notebook by the offset between the two working-area origins, keeping its size
		/// and its position relative to the working area. Example: with working areas at 0,0 and
		/// 1920,0, a notebook at 100,50 on screen 0 moves to 2020,50. Any screen id other than 0 is
		/// treated as screen 1.
		/// </summary>
		void SwitchWindowScreen(MziNotebookView awv)
		{
			if (Screen.AllScreens.Length < 2)
			{
				return;
			}

			int sourceScreenId = awv.MziNotebook.Bounds.Location.GetScreenId();
			Screen source = Screen.AllScreens[0];
			Screen target = Screen.AllScreens[1];
			Point layoutPoint;
			if (sourceScreenId == 0)
			{
				layoutPoint = awv.MziNotebook.Bounds.Location;
				layoutPoint = new Point(layoutPoint.X - source.WorkingArea.Left + target.WorkingArea.Left,
					layoutPoint.Y - source.WorkingArea.Top + target.WorkingArea.Top);
			}
			else
			{
				layoutPoint = awv.MziNotebook.Bounds.Location;
				layoutPoint = new Point(layoutPoint.X - target.WorkingArea.Left + source.WorkingArea.Left,
					layoutPoint.Y - target.WorkingArea.Top + source.WorkingArea.Top);
			}

			awv.Move(new Rectangle(layoutPoint, awv.MziNotebook.Bounds.Size));
		}


		public void TileHorizontally()
		{
			Tile(TileDirection.Horizontal, true);
		}

		void SaveZone()
		{
			MziGui.Application.SaveCurrentZone();
		}

		/// <summary>
		/// The first candidate caption is the copy prefix plus this caption. Whenever a zone
		/// already has the current candidate, a numbered candidate is built from m_copyZone.
		/// </summary>
		void CopyZone()
		{
			MziZoneCollection zoneCollection = MziGui.Application.ZoneCollection;

			string newText = string.Format("{0} {1}", "עותק של ", this.Caption);
			int zoneIndex = -1;

			for (int i = 0; i < zoneCollection.Count; i++)
			{
				MziZone zone = zoneCollection[i];
				if (zone.Caption == newText)
				{
					newText = string.Format("{0} {1} {2} {3}", "עותק ", m_copyZone++, "של ", this.Caption);
				}
				if (zone == this)
				{
					zoneIndex = i;
				}
			}

			// The copy comes from Clone, so its notebooks are new. It is inserted right after this
			// zone, or at the front when zoneIndex stayed -1, and is then selected.
			MziZone copy = this.Clone();
			copy.Caption = newText;
			zoneCollection.Insert(zoneIndex + 1, copy);
			zoneCollection.SelectedZone = copy;

			copy.SetActiveStatus(true);
		}

		/// <summary>
		/// Each view is cloned and added through InternalAddWindow, which sets the zone's notebooks
		/// active and focuses each new notebook in turn.
		/// </summary>
		public MziZone Clone()
		{
			MziZone zone = new MziZone(Caption, Image);

			foreach (MziNotebookView awv in WindowViewCollection)
			{
				zone.InternalAddWindow(awv.Clone());
			}

			return zone;
		}

		/// <summary>
		/// Moves to the view after the one whose notebook is the active form and wraps to the first
		/// after the last; with no active view, the first is brought to front. Example: with 3
		/// views and the second active, the third is selected.
		/// </summary>
		public void SelectNextWindow()
		{
			if (m_WindowCollection == null || m_WindowCollection.Count == 0)
			{
				return;
			}
			MziNotebookView current = null;

			foreach (MziNotebookView window in m_WindowCollection)
			{
				if (window.MziNotebook == Form.ActiveForm)
				{
					current = window;
					break;
				}
			}

			int toSelect = 0;
			if (current != null)
			{
				int currentIndex = m_WindowCollection.IndexOf(current);
				if (currentIndex >= 0 && currentIndex < m_WindowCollection.Count - 1)
				{
					toSelect = currentIndex + 1;
				}
			}
			BringWindowToFront(m_WindowCollection[toSelect], true);
		}

		/// <summary>
		/// Maps saved screen i to Screen.AllScreens[i]. Views with zero or negative size, or that
		/// meet no saved screen, are left alone, and negative coordinates are clamped to 0 before
		/// matching.
		/// </summary>
		public void AdjustLayoutToScreen(List<AceScreen> layoutScreens)
		{
			MziZoneCollection zoneCollection = MziGui.Application.ZoneCollection;
			bool isCurrentZone = this == zoneCollection.SelectedZone;

			foreach (MziNotebookView notebook in WindowViewCollection)
			{
				Rectangle bounds = notebook.Bounds;
				if (bounds.Width <= 0 || bounds.Height <= 0)
				{
					continue;
				}
				if (bounds.X < 0)
				{
					bounds.X = 0;
				}
				if (bounds.Y < 0)
				{
					bounds.Y = 0;
				}

				int index = GetScreenIndex(layoutScreens, bounds);

				if (index != -1)
				{
					Rectangle storedSize = layoutScreens[index].WorkingArea;
					Rectangle currentSize = Screen.AllScreens[index].WorkingArea;

					double widthRatio = (double)bounds.Width / storedSize.Width;
					double heightRatio = (double)bounds.Height / storedSize.Height;

					// "Maximize" window if they are equal in width and height
					Rectangle newBounds;
					// A window within 5% of the stored working area, or larger, in both directions
					// becomes the current working area. Example: 1900x1000 on a stored 1920x1040
					// gives ratios of about 0.99 and 0.96, so it fills the screen.
					if ((widthRatio > 1 || 1 - widthRatio < 0.05) && (heightRatio > 1 || 1 - heightRatio < 0.05))
					{
						newBounds = currentSize;
					}
					else
					{
						// Fit the window size to the current screen size
						int newWidth = Convert.ToInt32(Math.Round(currentSize.Width * widthRatio));
						// Otherwise the size keeps its ratio: 960x520 on a stored 1920x1040
						// becomes 1280x720 on a 2560x1440 screen.
						int newHeight = Convert.ToInt32(Math.Round(currentSize.Height * heightRatio));

						// Check if the window is located at the stored screen boundaries and then attach it to the current screen
						bool rightStick = Math.Abs(1.0 - (double)bounds.Right / storedSize.Width) < 0.05;
						// Right or bottom edges within 5% of the stored width or height snap to
						// the current screen's right or bottom.
						bool bottomStick = Math.Abs(1.0 - (double)bounds.Bottom / storedSize.Height) < 0.05;

						// Make relative place to current screen
						int newX = bounds.X - storedSize.X;
						// The position is made relative to the stored origin, moved back if the
						// resized window would overflow, then shifted onto the current screen's
						// origin.
						if (rightStick || newX > currentSize.Width - newWidth)
						{
							newX = currentSize.Width - newWidth;
						}
						newX += currentSize.X;

						int newY = bounds.Y - storedSize.Y;
						if (bottomStick || newY > currentSize.Height - newHeight)
						{
							newY = currentSize.Height - newHeight;
						}
						newY += currentSize.Y;

						newBounds = new Rectangle(newX, newY, newWidth, newHeight);
					}

					// Only a normal-state window of the selected zone is actually moved; in every
					// other case only the stored bounds change.
					if (isCurrentZone && notebook.WindowState == FormWindowState.Normal)
						notebook.Move(newBounds);
					else
						notebook.Bounds = newBounds;
				}
			}
		}

		/// <summary>
		/// Returns the saved screen with the largest intersection area, or -1 when none overlaps.
		/// On equal areas the earlier screen wins, because only a strictly larger area replaces it.
		/// </summary>
		int GetScreenIndex(List<AceScreen> layoutScreens, Rectangle winBounds)
		{
			int index = -1;
			int maxArea = 0;

			for (int i = 0; i < layoutScreens.Count; i++)
			{
				Rectangle rect = Rectangle.Intersect(layoutScreens[i].Bounds, winBounds);
				int intersectionArea = rect.Width * rect.Height;
				if (intersectionArea == 0)
				{
					continue;
				}

				if (maxArea == 0 || intersectionArea > maxArea)
				{
					index = i;
					maxArea = intersectionArea;
				}
			}
			return index;
		}


		#region Static information

		/// <summary>
		/// Shared by all zones; each default caption takes the current number and then increments
		/// it.
		/// </summary>
		static int ZoneCount = 1;


		#endregion

	}
}
