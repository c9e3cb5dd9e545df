/*
 * Implements a top-level notebook window that shows pages as tabs, builds its own menu bar with a
 * ticker, a status item and a clock, and can belong to zones. Page views live in
 * m_AcePageViewCollection, whose insert, remove and selection events drive a tab control that
 * EnsureTabControlCreated creates lazily; the tab control reports user selection back through
 * SelectedTabChanged. Saved state loads lazily: LoadFromElement stores the XML, and most property
 * accessors call InternalLoadProperties first, so the first real access applies it. Showing the
 * window builds the menu in MakeAppMenu, and a 200 ms timer then copies the application bar's
 * status into the menu's status items. Dragging a MziPageView over the tabs reorders pages through
 * AddPage, which adds a NewPageCommand to the command manager's undo list.
 */
using System;
using Lanralin;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Infragistics.Win.UltraWinTabControl;
using System.Xml;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinTabs;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Design;
using System.Collections.ObjectModel;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	[TypeConverter(typeof(MziNotebookTypeConverter))]
	[AceObjectImage("Solvelin.Ace.UI.Resources.window.png;Mzi")]
  [DisplayName("דפדפת")]
	public class MziNotebook : XMziBar, IMziObject, ISaveable, ICloneable
	{
		/// <summary>
		/// Computes the shared placement defaults once from the primary screen's working area. Each
		/// window starts one tenth of the width and height in from the corner and takes four fifths
		/// of each dimension. For a 1920x1040 working area, that is location (192, 104) and size
		/// 1536x832.
		/// </summary>
		static MziNotebook()
		{
			Size size = Screen.PrimaryScreen.WorkingArea.Size;
			DefaultWindowLocation = new System.Drawing.Point(size.Width / 10, size.Height / 10);
			DefaultWindowSize = new System.Drawing.Size(size.Width * 4 / 5, size.Height * 4 / 5);
		}

		private static Size DefaultWindowSize;
		private static Point DefaultWindowLocation;
		/// <summary>
		/// Numbers the default captions. The shown code only increments it, so a number is not
		/// handed out again after a window closes.
		/// </summary>
		private static int MziNotebookCount = 0;
		
		private StdTabControl m_TabControl = null;
		private Panel m_TabSpacePanel = null;
		/// <summary>
		/// Mouse-down point in form client coordinates. Point.Empty means no drag is pending.
		/// HandleMouseUp clears it, and so does the start of a drag.
		/// </summary>
		private Point m_DragPoint = Point.Empty;
		/// <summary>
		/// Pixels the mouse must move on at least one axis after a press before a drag begins.
		/// </summary>
		private const int MinimalDragStartInterval = 2;
		
		private MenuStrip m_MenuStrip = null;
		private StatusToolStripItem m_StatusMenuItem = null;
		private ToolStripClock m_ClockMenuItem = null;
		private ClockAndStatusToolStrip m_ClockAndStatusMenuItem = null;

		private DrawStyle m_MenuDs;
		private DrawStyle m_MenuCheckedDs;
		private DrawStyle m_MenuSelectedDs;
		private DrawStyle m_MenuBorderDs;
		
		/// <summary>
		/// Lazy-load state. The state is Created until LoadFromElement stores XML and sets
		/// XmlAssigned. InternalLoadProperties acts only in XmlAssigned and moves through
		/// XmlLoading to XmlLoaded, so an assigned element is applied at most once. Nested accessor
		/// calls made during the load see XmlLoading and return at once.
		/// </summary>
		private enum LoadStatus
		{
			Created,
			XmlAssigned,
			XmlLoading,
			XmlLoaded
		}
		LoadStatus m_Status = LoadStatus.Created;
		
		/// <summary>
		/// The constructor subscribes to this collection's insert, remove and selection events, and
		/// those handlers keep the tab control in step with it.
		/// </summary>
		private MziPageViewCollection m_AcePageViewCollection = new MziPageViewCollection();
		/// <summary>
		/// The last rectangle the window had while neither minimized nor maximized, kept for layout
		/// saving.
		/// </summary>
		private Rectangle m_LastKnownBounds = new Rectangle();
		private static IApplication m_Application;
		private ToolStripControlHost m_BarStripHost;
		/// <summary>
		/// Image-only first item of the menu strip; its drop-down holds the vertical sections of
		/// the application menu, and MakeAppMenu replaces it on every rebuild.
		/// </summary>
		private ToolStripMenuItem m_VerticalMenu= null;
		private Infragistics.Win.UltraWinTabs.TabOrientation m_TabOrientation = TabOrientation.BottomLeft;
		private bool m_HasHorizontalMenu = true;
		/// <summary>
		/// Polls the application bar's status every 200 ms. MakeAppMenu stops it while it replaces
		/// the status item and starts it again afterwards.
		/// </summary>
		private Timer m_StatusTimer = new Timer();
		/// <summary>
		/// Last status values pushed to the menu. A tick redraws the status item only when the icon
		/// or text differs from these, and a rebuilt status item starts from them.
		/// </summary>
		private string m_CurrentStatusIcon;
		private string m_CurrentStatusText;
		private string m_CurrentStatus;
		/// <summary>
		/// Zones this window is not in, in the order GetOtherZonesMenu last listed them. The
		/// AddToZone command's parameter is an index into this list, so it must match the menu that
		/// was shown.
		/// </summary>
		private List<MziZone> m_OtherZonesForMenu;
		/// <summary>
		/// Caption set explicitly; when it is null, the Caption getter falls back to the full form
		/// text.
		/// </summary>
		private string m_Caption;

		/// <summary>
		/// Starts hidden, so HandleVisibleChanged, which builds the menu and the tabs, runs on the
		/// first show. Size and location come from the screen-based statics, and the caption number
		/// comes from the running count; the third window created gets 3. The form and
		/// page-collection events are wired here once. The status timer is configured here but not
		/// started until MakeAppMenu runs.
		/// </summary>
		public MziNotebook()
		{
			MziNotebookCount++;
			Visible = false;
			MaximizeBox = true;
			MinimizeBox = true;
			AllowDrop = true;
			StartPosition = FormStartPosition.Manual;
			SetIcon(MziGui.Application.Icon);
			Size = DefaultWindowSize;
			Location = DefaultWindowLocation;
			Caption = string.Format("{0} {1}", Locale.GetString("דפדפת"), MziNotebookCount);
			ShowInTaskbar = true;
			RightToLeft = RightToLeft.Yes;
			Size minimalSize = MziGui.Application.Options.MinimalWindowSize;
			MinimumSize = minimalSize;
			// Seeds the saved bounds, so a window that is never moved or resized still saves its
			// starting rectangle.
			m_LastKnownBounds = new Rectangle(Location, Size);
			m_AcePageViewCollection.AfterInsert += HandlePageViewInsert;
			m_AcePageViewCollection.AfterRemove += HandlePageViewRemove;
			m_AcePageViewCollection.SelectedPageViewChanged += m_AcePageViewCollection_SelectedPageViewChanged;
			VisibleChanged += HandleVisibleChanged;
			Resize += HandleResizeAndMove;
			Move += HandleResizeAndMove;
			MouseDown += HandleMouseDown;
			MouseUp += HandleMouseUp;
			MouseMove += HandleMouseMove;
			DragOver += HandleDragOver;
			DragDrop += HandleDragDrop;
			MouseClick += HandleMouseClick;
			// Dispose removes this subscription. Without that, the application's event would keep
			// the window reachable.
			MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);
			MziGui.OnAceApplicationEvent(AceApplicationEventType.WindowCreated, this);
			m_StatusTimer.Interval = 200;
			m_StatusTimer.Tick += new EventHandler(M_StatusTimer_Tick);
		}

		/// <summary>
		/// Returns c itself when it is a notebook, otherwise the nearest MziNotebook ancestor that
		/// Window.GetParent finds. A null control gives null.
		/// </summary>
		public static MziNotebook GetWindow(Control c)
		{
			if (c == null)
			{
				return null;
			}
			MziNotebook book = c as MziNotebook;
			if (book != null)
			{
				return book;
			}
			return Window.GetParent<MziNotebook>(c);
		}

		/// <summary>
		/// Reloads the tab and menu draw styles and gives an existing strip a new renderer and back
		/// color.
		/// </summary>
		private void HandleCurrentSkinChanged(object sender, SkinEventArgs e)
		{
			SetTabsStyle();
			SetMenuDrawStyles();
			if (m_MenuStrip != null)
			{
				m_MenuStrip.Renderer = new MenuToolStripRenderer(
					m_MenuCheckedDs, m_MenuSelectedDs, m_MenuDs, m_MenuBorderDs);
				m_MenuStrip.BackColor = m_MenuDs.BackColor;
			}
			// The whole menu is rebuilt only when ChangeType has the bit with value 4 set and the
			// menu has already been built once (the ticker host exists).
			if (m_BarStripHost != null && ((int)e.ChangeType & 4) != 0)
			{
				MakeAppMenu();
			}
		}

		/// <summary>
		/// Setting it also applies the rectangle to Bounds, so a loaded value moves and resizes the
		/// window as well as recording it.
		/// </summary>
		[Saveable]
		public Rectangle LastKnownBounds
		{
			get
			{
				return m_LastKnownBounds;
			}
			private set
			{
				m_LastKnownBounds = value;
				Bounds = value;
			}
		}

		/// <summary>
		/// Exposes WindowState as a saveable property, so layouts keep the minimized or maximized
		/// state.
		/// </summary>
		[Saveable]
		public FormWindowState WindowStateForLayout
		{
			get
			{
				return WindowState;
			}
			set
			{
				WindowState = value;
			}
		}


		[GlobalizedDisplayName("מיקום הלשוניות")]
    [GlobalizedCategory("Properties")]
		[Saveable]
		[DefaultValue(TabOrientation.BottomLeft)]
		public Infragistics.Win.UltraWinTabs.TabOrientation TabOrientation
		{
			// Both accessors apply pending XML first. Without that, a value set now would be
			// overwritten by a later lazy load. When the loader itself sets this property, the
			// XmlLoading state makes the inner call return.
			get
			{
				InternalLoadProperties();
				return m_TabOrientation;
			}
			set
			{
				InternalLoadProperties();
				m_TabOrientation = value;
				if (m_TabControl != null)
				{
					m_TabControl.TabOrientation = value;
					// The spacer panel above the tab control is visible only for TopRight and
					// TopLeft; any other orientation hides it. SetTabPagesPanel then lets each
					// page adjust to the new orientation.
					m_TabSpacePanel.Visible = 
						value == TabOrientation.TopRight ||
						value == TabOrientation.TopLeft;
					SetTabPagesPanel();
				}
			}	
		}

		/// <summary>
		/// Wraps the insertion in a NewPageCommand and adds it to the command manager's undo list
		/// with the flag set to true. Drag and drop moves pages through this method.
		/// </summary>
		public void AddPage(MziPage page, int index)
		{
			NewPageCommand cmd = new NewPageCommand(this, page, index);
			Application.AceCommandManager.AddToUndoList(cmd, true);
		}

		/// <summary>
		/// Adds a view for page at index, bypassing the undo list. A null page becomes a new
		/// MziPage, split only while the application is not loading. If a view already shows the
		/// page, that view is returned and nothing is inserted, so a page never gets two tabs here.
		/// The page joins the application's PageCollection if it is missing.
		/// </summary>
		public MziPageView InternalAddPage(MziPage page, int index)
		{
			if (page == null)
			{
				page = new MziPage();
				if (!MziGui.Application.IsLoading)
				{
					page.SplitNewPage();
				}
			}
			InternalLoadProperties();


			foreach (MziPageView pv in PageViewCollection)
			{
				if (pv.MziPage != null && pv.MziPage == page)
				{
					return pv;
				}
			}
			
			MziPageView v = new MziPageView();
			v.MziPage = page;
			if (!Application.PageCollection.Contains(page))
			{
				Application.PageCollection.Add(page);
			}

			// Out-of-range indices append. With 3 views, an index of -1 or 7 both become 3.
			if (index < 0 || index >= PageViewCollection.Count)
			{
				index = PageViewCollection.Count;
			}
			EnsureTabControlCreated();
			// Inserting raises AfterInsert, and HandlePageViewInsert creates the tab at the same
			// position before this line returns.
			PageViewCollection.Insert(index, v);
			// Selects the new tab by index; the insert handler has just placed it there.
			m_TabControl.SelectedIndex = index;

			return v;
		}

		/// <summary>
		/// When the window still belongs to a zone, disposal stops after releasing the ticker and
		/// clock: base.Dispose is not called, and the menu references are kept. Only a window in no
		/// zone is fully torn down and removed from the application's WindowCollection.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed)
			{
				return;
			}
			if (disposing)
			{
				MziGui.Application.CurrentSkinChanged -= new SkinEventHandler(HandleCurrentSkinChanged);
				// The window's ticker and clock go with it, before the window's handle (as in
				// MakeAppMenu), also at the exit, which closes the windows that still belong to a
				// zone: left to the finalizer, Mono's hosts dispose them on that thread and lay out
				// the menu strip over disposed images.
				if (m_BarStripHost != null)
				{
					m_BarStripHost.Control.Dispose();
					m_BarStripHost.Dispose();
				}
				if (m_ClockAndStatusMenuItem != null)
				{
					m_ClockAndStatusMenuItem.Stop();
					m_ClockAndStatusMenuItem.Dispose();
				}
				// Zones is recomputed on every access by scanning every zone's window views.
				if (Zones != null && Zones.Count > 0)
				{
					return;
				}
			}
			base.Dispose(disposing);
			if (disposing)
			{
				// With the XML reference gone, InternalLoadProperties returns early, so nothing is
				// loaded into the disposed form later.
				m_AssignedXml = null;
				if (m_StatusMenuItem != null)
				{
					m_StatusMenuItem.Click -= new EventHandler(M_StatusMenuItem_Click);
				}
				m_StatusMenuItem = null;
				m_ClockMenuItem = null;
				if (m_MenuStrip != null)
				{
					// Unhooks the item handlers before clearing, so the cleared items hold no
					// references back to this window.
					FreeMenusEvents();
					m_MenuStrip.Items.Clear();
					m_MenuStrip.MouseEnter -= new EventHandler(m_MenuStrip_MouseEnter);
					m_MenuStrip.Renderer = null;
					m_MenuStrip = null;
				}
				if (m_StatusTimer != null)
				{
					m_StatusTimer.Stop();
					m_StatusTimer.Tick -= new EventHandler(M_StatusTimer_Tick);
					m_StatusTimer = null;
				}
				Application.WindowCollection.Remove(this);
			}
		}


		/// <summary>
		/// Minimized and maximized sizes are not recorded, so LastKnownBounds keeps the normal
		/// rectangle.
		/// </summary>
		private void HandleResizeAndMove(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Minimized)
			{
				return;
			}
			if (WindowState != FormWindowState.Maximized)
			{
				m_LastKnownBounds = this.Bounds;
			}
			// When a control is maximized to its parent, the frame window holding it is resized to
			// its mesh's current size after this window resizes or moves.
			if (MziGui.MaximizedControl != null && MziGui.MaximizeMode == MaximizeType.MaximizeToParent)
			{
				Control c = MziGui.MaximizedControl as Control;
				MziFrameWin w = MziFrameWin.GetAceFrameWin(c);
				if (w != null)
				{
					MziMesh parentMesh = MziMesh.GetMesh(w);
					if (parentMesh != null && (w.Width != parentMesh.Width || w.Height != parentMesh.Height))
					{
						w.Size = new Size(parentMesh.Width, parentMesh.Height);
					}
				}
			}
		}


		/// <summary>
		/// Mirrors the collection's selection onto the tab control. A view maximized in another
		/// notebook is restored first. A null selection clears the tab selection with -1. Otherwise
		/// the tab whose MziPageTabPage holds the selected view becomes selected; if no tab
		/// matches, the selection is left as it was.
		/// </summary>
		private void m_AcePageViewCollection_SelectedPageViewChanged(object sender, EventArgs e)
		{
			EnsureTabControlCreated();
			if (MziGui.MaxView != null && MziGui.MaxView.MziNotebook != this)
			{
				MziGui.RestoreMaximizedMziControl();
			}
			
			MziPageView pv = m_AcePageViewCollection.SelectedPageView;
			if (pv == null)
			{
				m_TabControl.SelectedIndex = -1;
				return;
			}
			
			
			foreach (UltraTab tab in m_TabControl.Tabs)
			{
				MziPageTabPage page =  tab.TabPage as MziPageTabPage;
				if (page != null && page.AcePageView == pv)
				{
					m_TabControl.SelectedTab = tab;
					break;
				}
			}
		}

		/// <summary>
		/// Moves a dragged page view to the drop position. Dropping a view on its own tab does
		/// nothing. With no pages, the page is appended. Dropping away from every tab moves the
		/// view to the end, unless it is already last.
		/// </summary>
		private void HandleDragDrop(object sender, DragEventArgs e)
		{
			if (!e.Data.GetDataPresent(typeof(MziPageView)))
			{
				return;
			}
			MziPageView moved = e.Data.GetData(typeof(MziPageView)) as MziPageView;
			if (moved == null)
			{
				return;
			}
			Point p = new Point(e.X, e.Y);
			p = PointToClient(p);
			MziPageView target = AcePageViewFromPoint(p);
			if (target == moved)
			{
				return;
			}

			if (PageViewCollection.Count == 0)
			{
				AddPage(moved.MziPage, -1);
				return;
			}

            if (target == null)
			{
				if (PageViewCollection[PageViewCollection.Count - 1] == moved)
				{
					return;
				}
				MziPage page1 = moved.MziPage;
				// Cleared before Remove, because HandlePageViewRemove calls Dispose on the removed
				// view's page, and this same page is added again right after.
				page1.CanDispose = false;
				moved.Remove();
				AddPage(page1, -1);
				return;
			}
			
			// Finds the target's index before the moved view is removed. With views A, B, C,
			// dropping A on C gives targetIndex 2; after removal [B, C], index 2 appends, giving
			// B, C, A. Dropping C on A gives index 0 and C, A, B.
			int targetIndex = 0;
			for (; targetIndex < PageViewCollection.Count; targetIndex++)
			{
				if (PageViewCollection[targetIndex] == target)
				{
					break;
				}
			}
			MziPage page = moved.MziPage;
			page.CanDispose = false;
			moved.Remove();
			AddPage(page, targetIndex);
		}

		/// <summary>
		/// Article drags return without changing Effect. Only data that really holds a MziPageView
		/// gets Move; everything else gets None.
		/// </summary>
		private void HandleDragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(MziArticle)))
			{
				return;
			}
			if (!e.Data.GetDataPresent(typeof(MziPageView)))
			{
				e.Effect = DragDropEffects.None;
				return;
			}
			if (!(e.Data.GetData(typeof(MziPageView)) is MziPageView))
			{
				e.Effect = DragDropEffects.None;
				return;
			}
			e.Effect = DragDropEffects.Move;
		}

		/// <summary>
		/// Starts a drag only after a press recorded by HandleMouseDown and a move of at least 2
		/// pixels on one axis. From (10,10), a move to (11,11) is ignored, but (12,10) starts the
		/// drag. The press point, not the current point, picks the tab, and it is cleared before
		/// DoDragDrop, which blocks until the drop ends.
		/// </summary>
		private void HandleMouseMove(object sender, MouseEventArgs e)
		{
			Point p = e.Location;
			if (m_DragPoint == Point.Empty)
			{
				return;
			}
			if (Math.Abs(p.X - m_DragPoint.X) < MinimalDragStartInterval &&
				Math.Abs(p.Y - m_DragPoint.Y) < MinimalDragStartInterval)
			{
				return;
			}

			MziPageView pv = AcePageViewFromPoint(m_DragPoint);
			if (pv != null)
			{
				m_DragPoint = Point.Empty;
				DoDragDrop(pv, DragDropEffects.Move);
			}
		}

		private void HandleMouseUp(object sender, MouseEventArgs e)
		{
			m_DragPoint = Point.Empty;
		}

		/// <summary>
		/// Creates an MziPageTabPage and an UltraTab for the inserted view at the same index,
		/// appending when the index is past the last tab. The tab's text and image come from the
		/// page. The inserted view then becomes the selected one, and PageAddedToWindow is raised.
		/// </summary>
		private void HandlePageViewInsert(object sender, CollectionEventArgs<MziPageView> e)
		{
			EnsureTabControlCreated();
			InternalLoadProperties();

			MziPageView pv = e.Item;
			if (pv == null)
			{
				return;
			}
			
			MziPageTabPage tabPage = new MziPageTabPage(pv, m_TabControl);
			UltraTab tab = new UltraTab();
			if (e.Index >= m_TabControl.Tabs.Count)
			{
				tab.Text = tabPage.Text;
				tab.TabPage = tabPage;
				m_TabControl.Tabs.Add(tab);
			}
			else
			{
				tab = m_TabControl.Tabs.Insert(e.Index, "", tabPage.Text);
				tab.TabPage = tabPage;
			}
			m_TabControl.Controls.Add(tabPage);
			tab.Text = pv.MziPage.Caption;
			tab.Appearance.Image = pv.MziPage.ImageIndex;
			m_AcePageViewCollection.SelectedPageView = e.Item;

			MziGui.OnAceApplicationEvent(AceApplicationEventType.PageAddedToWindow, e.Item.MziPage, this);
		}

		
		/// <summary>
		/// Finds the tab of the removed view and removes it, disposes the view's page, and then
		/// raises PageRemovedFromWindow with that page. Nothing happens before the tab control
		/// exists.
		/// </summary>
		private void HandlePageViewRemove(object sender, CollectionEventArgs<MziPageView> e)
		{
			InternalLoadProperties();
			
			if (m_TabControl == null)
			{
				return;
			}
			
			foreach (UltraTab tab in m_TabControl.Tabs)
			{
				MziPageTabPage page = tab.TabPage as MziPageTabPage;
				if (page != null && page.AcePageView == e.Item)
				{
					m_TabControl.Tabs.Remove(tab);
					
					if (e.Item.MziPage != null)
					{
						e.Item.MziPage.Dispose();
					}
					
					MziGui.OnAceApplicationEvent(AceApplicationEventType.PageRemovedFromWindow, e.Item.MziPage, this);

					// Selects the last remaining view. Removing the second of three views leaves
					// two, and the former third, now at index 1, is selected.
					if (m_AcePageViewCollection.Count > 0)
					{
						m_AcePageViewCollection.SelectedPageView = m_AcePageViewCollection[m_AcePageViewCollection.Count - 1];
					}
					break;
				}
			}
		}
		
		/// <summary>
		/// pt is in form client coordinates. It is mapped through screen coordinates into the tab
		/// control's coordinates and hit-tested against the tab headers. The result is null when
		/// there is no tab control, no tab at the point, or a tab that does not hold an
		/// MziPageTabPage.
		/// </summary>
		private MziPageView AcePageViewFromPoint(Point pt)
		{
			InternalLoadProperties();

			if (m_TabControl == null)
			{
				return null;
			}
			Point p = PointToScreen(pt);
            pt = m_TabControl.PointToClient(p);
			UltraTab tab = m_TabControl.TabFromPoint(pt);
			if (tab == null)
			{
				return null; 
			}
			MziPageTabPage page = tab.TabPage as MziPageTabPage;
			if (page == null)
			{
				return null;
			}
			return page.AcePageView;
		}
		
		/// <summary>
		/// Records the press point for HandleMouseMove's drag check. Any press arms it, on a tab or
		/// not.
		/// </summary>
		internal void HandleMouseDown(object sender, MouseEventArgs e)
		{
			Point p = e.Location;
			m_DragPoint = p;
			MziPageView pv = AcePageViewFromPoint(p);
			if (pv == null)
			{
				pv = PageViewCollection.SelectedPageView;
				int s = m_TabControl.SelectedIndex;
				if (pv != null && pv.MziNotebook == null)
				{
					pv = null;
				}
			}

		}


		/// <summary>
		/// The one-shot timer stops and disposes itself first, so each right click shows at most
		/// one menu. No menu appears while the selected page is a MaxAcePage. The cursor position
		/// at tick time picks either the page view menu of the tab under it or the window's Main
		/// menu.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs e)
		{
			Timer t = sender as Timer;
			if (t != null)
			{
				t.Stop();
				t.Dispose();
			}

			InternalLoadProperties();
			if (PageViewCollection != null && PageViewCollection.SelectedPageView != null && PageViewCollection.SelectedPageView.MziPage is MaxAcePage)
			{
				return;
			}
			
			Point p = PointToClient(Control.MousePosition);
			MziPageView pv = AcePageViewFromPoint(p);
			if (pv != null)
			{
				pv.ShowMenu(this, p);
				return;
			}
			ShowMenu("Main", p);
		}

		/// <summary>
		/// A right click starts a new 10 ms timer, so the menu is shown from the timer tick rather
		/// than inside the click handler.
		/// </summary>
		private void HandleMouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				Timer t = new Timer();
				t.Tick += new EventHandler(Timer_Tick);
				t.Interval = 10;
				t.Start();
			}
		}

		/// <summary>
		/// Cached on first use. Later changes to MziGui.Application are not seen here.
		/// </summary>
		private static IApplication Application
		{
			get
			{
				if (m_Application == null)
				{
					m_Application = MziGui.Application;
				}
				return m_Application;
			}
		}


		
		

		/// <summary>
		/// Win32 system-menu imports. GetSystemMenu with bRevert false returns the window's own
		/// menu copy, which can be changed.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem,
			string lpNewItem);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool InsertMenu(IntPtr hMenu, int uPosition, int uFlags,
			int uIDNewItem, string lpNewItem); 
		

		/// <summary>
		/// A WM_SYSCOMMAND message carries the chosen item id in WParam. Id 1 is the Properties
		/// entry that OnHandleCreated appends.
		/// </summary>
		private const int WM_SYSCOMMAND = 0x112;
		private const int MF_STRING = 0x0;
		private const int MF_SEPARATOR = 0x800;
		private const int SYSMENU_PROPERTIES_ID = 1;

		/// <summary>
		/// Builds a themed copy of a shared menu item for the vertical or horizontal menu. With
		/// dummySons set and sub-items present, it adds one placeholder child, so the item shows a
		/// drop-down arrow; DropDownOpening later supplies the real children. Otherwise the
		/// children are copied recursively, and marker items are never copied themselves.
		/// </summary>
		private ToolStripMenuItem CloneToolStripMenuItem(
			ToolStripMenuItem it, bool isVert, bool dummySons = false)
		{
			ToolStripMenuItem res = new ToolStripMenuItem();
			res.Text = it.Text;
			res.Available = it.Available;
			res.AutoSize = true;
			res.Enabled = it.Enabled;
			res.Checked = it.Checked;
			res.CheckOnClick = it.CheckOnClick;
			res.ImageScaling = ToolStripItemImageScaling.None;
			res.Image = it.Image;
			res.Tag = it.Tag;
			res.RightToLeft = RightToLeft.Yes;

			res.BackColor = m_MenuDs.BackColor;
			res.ForeColor = m_MenuDs.ForeColor;
			res.Font = m_MenuDs.Font;

			if (dummySons && it.DropDownItems.Count > 0)
			{
				res.DropDownItems.Add(new ToolStripMenuItem("dummy"));
				return res;
			}

			// show follows the current marker section. It starts as true, so children before the
			// first marker appear in either orientation. In the vertical menu, a "~" child sets
			// newKind to Horizontal and hides the children after it until a ":" child turns them
			// back on.
			bool show = true;
			MenuDisplayKind newKind = isVert ? MenuDisplayKind.Vertical : MenuDisplayKind.Horizontal;
			for (int n = 0; n < it.DropDownItems.Count; n++)
			{
				if (it.DropDownItems[n] is ToolStripSeparator)
				{
					if (show)
					{
						ToolStripSeparator sep = it.DropDownItems[n] as ToolStripSeparator;
						ToolStripSeparator newSep = new ToolStripSeparator();
						newSep.Available = sep.Available;
						res.DropDownItems.Add(newSep);
					}
				}
				else
				{
					ToolStripMenuItem mi = it.DropDownItems[n] as ToolStripMenuItem;
					if (!CheckToolStripMenuItem(mi, ref newKind))
					{
						if (isVert)
						{
							show = (newKind & MenuDisplayKind.Vertical) != 0;
						}
						else
						{
							show = (newKind & MenuDisplayKind.Horizontal) != 0;
						}
						if (show)
						{
							ToolStripItem newItem = CloneToolStripMenuItem(mi, isVert, dummySons);
							res.DropDownItems.Add(newItem);
						}
					}
				}
			}
			// Only leaf copies get the click and mouse-up handlers; items with children open
			// drop-downs instead.
			if (res.DropDownItems.Count == 0)
			{
				res.Click += OnStartMenuClick;
				res.MouseUp += OnStartMenuMouseUp;
			}
			return res;
		}

		/// <summary>
		/// A right click on a zone of the zones list (GetCurrentZonesMenu's "getzone(i)") closes the list and shows that
		/// zone's menu, once the click is handled.
		/// </summary>
		private void OnStartMenuMouseUp(object sender, MouseEventArgs e)
		{
			ToolStripMenuItem b = sender as ToolStripMenuItem;
			int idx;
			if (e.Button != MouseButtons.Right || b == null || b.Tag == null || b.Tag.ToString() != (rx)@"^getzone\((\d+)\)$"
				|| !int.TryParse(rx.D1, out idx) || idx >= MziGui.Application.ZoneCollection.Count)
			{
				return;
			}
			// Closes the drop-down that holds the item and then each parent drop-down up the
			// OwnerItem chain, so the whole cascade is gone before the zone menu appears.
			for (ToolStripDropDown dd = b.Owner as ToolStripDropDown; dd != null; dd = dd.OwnerItem?.Owner as ToolStripDropDown)
			{
				dd.Close();
			}
			MziZone zone = MziGui.Application.ZoneCollection[idx];
			// The cursor is read when the posted call runs and converted to this window's client
			// coordinates.
			BeginInvoke(new Action(() => zone.ShowMenu(this, PointToClient(Cursor.Position))));
		}

		/// <summary>
		/// Rebuilds the menu strip from the shared "MziBar"/"AceButton" object menus. The strip
		/// holds the vertical drop-down item, the horizontal items, a separator, the ticker host,
		/// another separator, the status item and the clock strip. Details windows, and the
		/// notebook holding the current maximized view, get no rebuild. Each rebuild replaces the
		/// status item and the clock strip, and replaces the ticker when its control description
		/// exists.
		/// </summary>
		private void MakeAppMenu()
		{
			if (DetailsType != DetailsWindowType.None)
			{
				return;
			}

			if (MziGui.MaxView != null && MziGui.MaxView.MziNotebook == this)
			{
				return;
			}
			// Polling pauses while m_StatusMenuItem is replaced; it restarts once the new item
			// exists.
			m_StatusTimer.Stop();

			if (m_MenuStrip == null)
			{
				m_MenuStrip = new MenuStrip();
				m_MenuStrip.RightToLeft = RightToLeft.Yes;
				m_MenuStrip.Stretch = true;
				m_MenuStrip.Padding = Padding.Empty;
				m_MenuStrip.Renderer = new MenuToolStripRenderer(
					m_MenuCheckedDs, m_MenuSelectedDs, m_MenuDs, m_MenuBorderDs);
				m_MenuStrip.BackColor = m_MenuDs.BackColor;
			}
			else
			{
				FreeMenusEvents();
			}
			// Removing the handler before adding it keeps exactly one MouseEnter subscription
			// across rebuilds.
			m_MenuStrip.MouseEnter -= new EventHandler(m_MenuStrip_MouseEnter);
			m_MenuStrip.MouseEnter += new EventHandler(m_MenuStrip_MouseEnter);

			ContextMenuStrip cms = LanralinMenuManager.Instance.GetObjectMenus(this, "MziBar", "AceButton");
			m_MenuStrip.Items.Clear();
			if (m_VerticalMenu != null)
			{
				m_VerticalMenu.DropDownItems.Clear();
			}
			m_VerticalMenu = new ToolStripMenuItem();
			m_VerticalMenu.Available = true;
			m_VerticalMenu.Enabled = true;
			m_VerticalMenu.Image = ImageLoader.Load("_appmenu.png");
			m_VerticalMenu.ImageScaling = ToolStripItemImageScaling.None;
			m_VerticalMenu.RightToLeft = RightToLeft.Yes;
			m_VerticalMenu.BackColor = m_MenuDs.BackColor;
			m_VerticalMenu.ForeColor = m_MenuDs.ForeColor;

			// First pass fills the vertical drop-down. disp starts as Vertical and show as true.
			// Separators (non-menu items) follow show, unavailable items are skipped, and marker
			// items only switch sections.
			MenuDisplayKind disp = MenuDisplayKind.Vertical;
			bool show = true;
			for (int k = 0; k < cms.Items.Count; k++)
			{
				ToolStripMenuItem it = cms.Items[k] as ToolStripMenuItem;
				if (it == null)
				{
					if (show)
					{
						m_VerticalMenu.DropDownItems.Add(new ToolStripSeparator());
					}
					continue;
				}
				if (!it.Available)
				{
					continue;
				}
				if (CheckToolStripMenuItem(it, ref disp))
				{
					// Only the Vertical bit counts here, so "~" and "^" sections stay out of the
					// vertical menu.
					show = (disp & MenuDisplayKind.Vertical) != 0; ;
					continue;
				}
				if (!show)
				{
					continue;
				}
				ToolStripMenuItem mi = CloneToolStripMenuItem(it, true, true);

				m_VerticalMenu.DropDownItems.Add(mi);
				if (mi.HasDropDownItems)
				{
					// A true Tag tells DropDownOpening to clone children for the vertical
					// orientation. Horizontal copies keep the Tag taken from the source item,
					// which DropDownOpening reads only when it is a bool.
					mi.Tag = true; // this is vertical
					mi.DropDownOpening += DropDownOpening;
				}
			}
			m_MenuStrip.Items.Add(m_VerticalMenu);

			// Second pass puts items directly on the strip. With HasHorizontalMenu false, disp is
			// None and show is false, so only "^" (HorizontalAlways) sections appear. A "~"
			// section shows only when HasHorizontalMenu is true, while a "^" section shows in both
			// cases.
			disp = m_HasHorizontalMenu ? MenuDisplayKind.Horizontal : MenuDisplayKind.None;
			show = m_HasHorizontalMenu;
			for (int k = 0; k < cms.Items.Count; k++)
			{
				ToolStripMenuItem it = cms.Items[k] as ToolStripMenuItem;
				if (it == null)
				{
					if (show)
					{
						m_MenuStrip.Items.Add(new ToolStripSeparator());
					}
					continue;
				}
				if (!it.Available)
				{
					continue;
				}
				if (CheckToolStripMenuItem(it, ref disp))
				{
					show = ((disp & MenuDisplayKind.Horizontal) != 0 && m_HasHorizontalMenu) ||
						(disp & MenuDisplayKind.HorizontalAlways) != 0;
					continue;
				}
				if (!show)
				{
					continue;
				}
				ToolStripMenuItem mi = CloneToolStripMenuItem(it, false, true);
				m_MenuStrip.Items.Add(mi);
				if (mi.HasDropDownItems)
				{
					mi.DropDownOpening += DropDownOpening;
				}
			}
			
			m_MenuStrip.Items.Add(new ToolStripSeparator());

			// Without a BarTicker description, the previous host, if there is one, is added back
			// unchanged.
			MziControlDescription mcd = AceControlsManager.Instance.GetMziControlDescription("Solvelin.Ace.UI.BarTicker");
			if (mcd != null)
			{
				XmlElement savedXml = null;
				
				IMziControl ctl = null;
				if (m_BarStripHost != null)
				{
					ctl = m_BarStripHost.Control as IMziControl;
					if (ctl != null)
					{
						// The current ticker's settings win, so a rebuild keeps its state. On the
						// first build, the ticker child of the assigned XML is used, or the
						// application's BarTickerXml when that child is missing. With no assigned
						// XML at all, the new ticker keeps its defaults.
						savedXml = ctl.GetXmlElement(new XmlDocument());
					}
				}
				ctl = mcd.CreateControl();
				if (savedXml == null && m_AssignedXml != null)
				{
					XmlElement xmlElem = m_AssignedXml.SelectSingleNode("Solvelin.Ace.UI.BarTicker") as XmlElement;
					if (xmlElem == null)
					{
						xmlElem = MziGui.Application.BarTickerXml;
					}

					if (xmlElem != null)
					{
						savedXml = xmlElem;
					}
				}
				
				if (savedXml != null)
				{
					ctl.LoadFromElement(savedXml);
				}
				Control c = ctl as Control;
				c.Dock = DockStyle.Fill;
				// The stretched host never shrinks below 50x20 when the strip is narrow.
				c.MinimumSize = new Size(50, 20);
				// The old host is replaced, not reused. m_BarStripHost stays set afterwards, and
				// other code takes that as "the menu has been built". The old one goes with its ticker,
				// which no longer shows: left to the finalizer, Mono's host disposes it on that thread,
				// and Mono's host disposes the ticker only while it has a handle.
				if (m_BarStripHost != null)
				{
					m_BarStripHost.Control.Dispose();
					m_BarStripHost.Dispose();
				}
				m_BarStripHost = new ToolStripStretchHost(c, "BarTickerHost");
				m_BarStripHost.Margin = Padding.Empty;
				m_BarStripHost.Padding = Padding.Empty;
				ctl.ActiveStatus = true;
			}
			if (m_BarStripHost != null)
			{
				m_MenuStrip.Items.Add(m_BarStripHost);
			}

			m_MenuStrip.AutoSize = true;
			m_MenuStrip.ShowItemToolTips = true;
			m_MenuStrip.Items.Add(new ToolStripSeparator());
			// Unhooks the old status item before it is replaced.
			if (m_StatusMenuItem != null)
			{
				m_StatusMenuItem.Click -= new EventHandler(M_StatusMenuItem_Click);
			}
			m_StatusMenuItem = new StatusToolStripItem(m_MenuDs);
			m_StatusMenuItem.Click += new EventHandler(M_StatusMenuItem_Click);
			// A new status item starts from the last polled status. Before the first tick, it
			// shows a fixed disconnect icon and a fixed initial text.
			if (m_CurrentStatusIcon != null && m_CurrentStatusText != null)
			{
				m_StatusMenuItem.SetStatus(m_CurrentStatusIcon, m_CurrentStatusText);
			}
			else
			{
				m_StatusMenuItem.SetStatus("disconnect1.ico", "איתחול");
			}
			m_StatusTimer.Start();
			
			m_MenuStrip.Items.Add(m_StatusMenuItem);

			if (m_ClockAndStatusMenuItem != null)
			{
				m_ClockAndStatusMenuItem.Stop();
				// as the ticker's host above: not left to the finalizer
				m_ClockAndStatusMenuItem.Dispose();
			}
			// SetClockAndStatusStyle sizes the new strip from its status label, so it must run
			// after the strip is created and before the strip is added.
			m_ClockAndStatusMenuItem = new ClockAndStatusToolStrip();
			SetClockAndStatusStyle();
			m_MenuStrip.Items.Add(m_ClockAndStatusMenuItem);
			// The strip joins Controls and becomes MainMenuStrip only on the first build; later
			// builds refill the same MenuStrip instance.
			if (!Controls.Contains(m_MenuStrip))
			{
				Controls.Add(m_MenuStrip);
				MainMenuStrip = m_MenuStrip;
			}
		}

		/// <summary>
		/// Removes DropDownOpening and, recursively, the leaf handlers from the strip's items and
		/// from the vertical drop-down's items. The status item is skipped.
		/// </summary>
		private void FreeMenusEvents()
		{
			if (m_MenuStrip != null)
			{
				for (int k = 0; k < m_MenuStrip.Items.Count; k++)
				{
					ToolStripMenuItem it = m_MenuStrip.Items[k] as ToolStripMenuItem;
					if (it != null && it != m_StatusMenuItem)
					{
						it.DropDownOpening -= DropDownOpening;
						FreeMenusClickEvents(it);
					}
				}
			}
			if (m_VerticalMenu != null)
			{
				for (int k = 0; k < m_VerticalMenu.DropDownItems.Count; k++)
				{
					ToolStripMenuItem it = m_VerticalMenu.DropDownItems[k] as ToolStripMenuItem;
					if (it != null)
					{
						it.DropDownOpening -= DropDownOpening;
						FreeMenusClickEvents(it);
					}
				}

			}
		}
	
		/// <summary>
		/// Walks the whole sub-tree. Separators cast to null and end their branch. Removing a
		/// handler that was never added has no effect, so every item is treated the same way.
		/// </summary>
		private void FreeMenusClickEvents(ToolStripMenuItem mi)
		{
			if (mi == null)
			{
				return;
			}
			mi.Click -= OnStartMenuClick;
			mi.MouseUp -= OnStartMenuMouseUp;
			for (int k = 0; k < mi.DropDownItems.Count; k++)
			{
				FreeMenusClickEvents(mi.DropDownItems[k] as ToolStripMenuItem);
			}
		}

		private void M_StatusMenuItem_Click(object sender, EventArgs e)
		{
			MziGui.Application.ShowAboutForm();
		}

		/// <summary>
		/// Menu sections. Horizontal items go on the strip, Vertical items go into the drop-down,
		/// and HorizontalAlways items go on the strip even when HasHorizontalMenu is false.
		/// </summary>
		[Flags]
		private enum MenuDisplayKind
		{
			None = 0,
			Horizontal = 1,
			Vertical = 2,
			HorizontalAlways = 4,
			Both = Horizontal + Vertical,
			All = Both + HorizontalAlways
		}

		/// <summary>
		/// A shared menu item whose whole text equals one of these strings starts a new section
		/// instead of being shown.
		/// </summary>
		private const string HorizontalKind = "~";
		private const string VerticalKind = ":";
		private const string HorizontalAlwaysKind = "^";

	  /// <summary>
	  /// Returns true for a marker item and sets disp to its section. Any other item returns false
	  /// and leaves disp unchanged. The match is on exact text, so "~ " with a trailing space is an
	  /// ordinary item.
	  /// </summary>
	  private static bool CheckToolStripMenuItem(ToolStripMenuItem item, ref MenuDisplayKind disp)
		{
			switch (item.Text)
			{
			case HorizontalKind: disp = MenuDisplayKind.Horizontal; return true;
			case VerticalKind: disp = MenuDisplayKind.Vertical; return true;
			case HorizontalAlwaysKind: disp = MenuDisplayKind.HorizontalAlways; return true;
			}
			return false;
		}

		private void OnHasHorizontalMenuClick(object sender, EventArgs e)
		{
			HasHorizontalMenu = !HasHorizontalMenu;
		}

		/// <summary>
		/// Focus follows the mouse onto the menu strip only when the NoteBookFocusOnMouseEnter
		/// option is on.
		/// </summary>
		private void m_MenuStrip_MouseEnter(object sender, EventArgs e)
		{
			if (MziGui.Application.Options.NoteBookFocusOnMouseEnter)
			{
				m_MenuStrip.Focus();
			}
		}

		/// <summary>
		/// Replaces an item's children just before it opens, using the freshly fetched shared menu.
		/// The source item is found by text, so the first item with the same text wins. Each
		/// available child is cloned with the orientation from the item's bool Tag, which defaults
		/// to false. Every opening rebuilds the children, so changes to the shared menu show up.
		/// </summary>
		private void DropDownOpening(object sender, EventArgs e)
		{
			ToolStripMenuItem mi = sender as ToolStripMenuItem;
			if (mi == null)
			{
				return;
			}
			bool isVert = false;
			if (mi.Tag != null && mi.Tag is bool)
			{
				isVert = (bool)mi.Tag;
			}
			ContextMenuStrip cms = LanralinMenuManager.Instance.GetObjectMenus(this, "MziBar", "AceButton");
			for (int k = 0; k < cms.Items.Count; k++)
			{
				ToolStripMenuItem cit = cms.Items[k] as ToolStripMenuItem;
				if (cit == null || cit.Text != mi.Text)
				{
					continue;
				}
				ToolStripItemCollection col = cit.DropDownItems;
				if (col == null)
				{
					return;
				}
				FreeMenusClickEvents(mi);
				mi.DropDownItems.Clear();
				for (int n = 0; n < col.Count; n++)
				{
					if (!col[n].Available)
					{
						continue;
					}
					ToolStripMenuItem ci = col[n] as ToolStripMenuItem;
					if (ci == null)
					{
						mi.DropDownItems.Add(new ToolStripSeparator());
						continue;
					}
					ToolStripMenuItem newItem = CloneToolStripMenuItem(ci, isVert);
					// Removing before adding leaves a leaf with exactly one OnStartMenuClick, even
					// though CloneToolStripMenuItem already added it. Children that have their own
					// sub-items get the handler too.
					newItem.Click -= OnStartMenuClick;
					newItem.Click += OnStartMenuClick;
					mi.DropDownItems.Add(newItem);
				}
				break;
			}
		}

    /// <summary>
    /// The status item is redrawn only when the icon or text changed; the clock strip receives the
    /// text and status on every tick.
    /// </summary>
    private void M_StatusTimer_Tick(object sender, EventArgs e)
		{
      if (m_StatusMenuItem == null)
        return;

      string icon = MziGui.Application.AceBar.StatusIconName;
      string text = MziGui.Application.AceBar.StatusText;
      string status = MziGui.Application.AceBar.Status;
      
      if (icon != m_CurrentStatusIcon || text != m_CurrentStatusText)
      {
        m_StatusMenuItem.SetStatus(icon, text);
      }
      m_ClockAndStatusMenuItem.StatusText = text;
      m_ClockAndStatusMenuItem.Status = status;

      m_CurrentStatusIcon = icon;
      m_CurrentStatusText = text;
      m_CurrentStatus = status;
		}


		/// <summary>
		/// A name matching the "app:" pattern is read through GetAppProperty and counts only when
		/// the value is a boolean true. Null, an unmatched name or a non-boolean value all give
		/// false.
		/// </summary>
		private bool GetProperty(string p)
		{
			if (p == null)
			{
				return false;
			}
			if (p == (rx_i)@"^app:(.+)$")
			{
				p = rx.D1;
				object v = GetAppProperty(p);
				return v is bool && (bool)v;
			}

			return false;
		}

	
		/// <summary>
		/// Deferred setup runs on show in this order: caption text, then the menu draw styles that
		/// MakeAppMenu and the cloned items read, then the menu, pending XML, the tab control and
		/// the position check. Showing activates the selected page, and hiding deactivates it.
		/// </summary>
		private void HandleVisibleChanged(object sender, EventArgs e)
		{
			if (Visible)
			{
				SetText(Caption);
				SetMenuDrawStyles();
				MakeAppMenu();
				InternalLoadProperties();
				EnsureTabControlCreated();
				EnsureLocationInScreen();
        SetActiveStatus(true);
			}
      else
			{
			  SetActiveStatus(false);

			}
		}

		/// <summary>
		/// Moves the window to (0,0) when its rectangle overlaps no screen, for example a window at
		/// x = 3000 with a single screen 1920 pixels wide. An overlap of even one pixel leaves it
		/// where it is.
		/// </summary>
		private void EnsureLocationInScreen()
		{
			Rectangle rectWindow = new Rectangle(Location, Size);
			if (rectWindow.IsEmpty)
			{
				return;
			}
			Screen[] screens = Screen.AllScreens;
			for (int i = 0; i < screens.Length; i++)
			{
				if (screens[i].Bounds.IntersectsWith(rectWindow))
				{
					return;
				}
			}
			Location = new Point(0, 0);
		}


		/// <summary>
		/// Creates the tab control and a 5-pixel spacer panel once. The tab control fills the form,
		/// forwards its mouse events to the form's drag and menu handlers, and uses the form's drag
		/// handlers. The top-docked spacer is added after the fill control, so WinForms docks it
		/// first and the tabs take the remaining space.
		/// </summary>
		private void EnsureTabControlCreated()
		{
			if (m_TabControl == null)
			{
				m_TabControl = new StdTabControl();
				m_TabSpacePanel = new Panel();
				m_TabControl.ViewStyle = Infragistics.Win.UltraWinTabControl.ViewStyle.Office2007;
				m_TabControl.Style = (UltraTabControlStyle)7;
				m_TabControl.Appearance.BorderAlpha = Infragistics.Win.Alpha.Transparent;
				m_TabControl.TabPadding = new System.Drawing.Size(2, 3);
				
				m_TabControl.InterTabSpacing = 3;
				m_TabControl.TabOrientation = TabOrientation.BottomLeft;
				m_TabControl.Dock = DockStyle.Fill;
				m_TabControl.MouseDown += HandleTabControlMouseDown;
				m_TabControl.MouseMove += HandleTabControlMouseMove;
				m_TabControl.MouseUp += HandleTabControlMouseUp;
				m_TabControl.MouseClick += HandleTabControlMouseClick;
				m_TabControl.AllowDrop = true;
				m_TabControl.DragOver += HandleDragOver;
				m_TabControl.DragDrop += m_TabControl_DragDrop;
				m_TabControl.SelectedTabChanged +=new SelectedTabChangedEventHandler(m_TabControl_SelectedTabChanged);
				m_TabSpacePanel.Dock = DockStyle.Top;
				m_TabSpacePanel.Height = 5;

				SetTabsStyle();
				
				Controls.Add(m_TabControl);
				Controls.Add(m_TabSpacePanel);
			}
		}


		/// <summary>
		/// Mirrors a user tab change into the collection. Changes with no previous tab are ignored.
		/// A tab without an MziPageTabPage, or a negative index, clears the collection's selection.
		/// </summary>
		void m_TabControl_SelectedTabChanged(object sender, SelectedTabChangedEventArgs e)
		{
			if (e.PreviousSelectedTab == null)
			{
				return;
			}
			UltraTab tab = m_TabControl.SelectedTab;
			if (tab == null)
			{
				return;
			}
			MziPageTabPage page = tab.TabPage as MziPageTabPage;
			if (page == null || m_TabControl.SelectedIndex < 0)
			{
				m_AcePageViewCollection.SelectedPageView = null;
				return;
			}
			m_AcePageViewCollection.SelectedPageView = page.AcePageView;
		}


		void m_TabControl_DragDrop(object sender, DragEventArgs e)
		{
			HandleDragDrop(sender, e);
		}


		/// <summary>
		/// MouseLocation.Translate converts tab control mouse events into form coordinates, because
		/// the drag and menu code hit-tests in form client coordinates.
		/// </summary>
		private void HandleTabControlMouseDown(object sender, MouseEventArgs e)
		{
			HandleMouseDown(this, MouseLocation.Translate(m_TabControl, this, e));
		}

		private void HandleTabControlMouseUp(object sender, MouseEventArgs e)
		{
			HandleMouseUp(sender, MouseLocation.Translate(m_TabControl, this, e));
		}

		private void HandleTabControlMouseMove(object sender, MouseEventArgs e)
		{
			HandleMouseMove(this, MouseLocation.Translate(m_TabControl, this, e));
		}

		private void HandleTabControlMouseClick(object sender, MouseEventArgs e)
		{
			HandleMouseClick(sender, MouseLocation.Translate(m_TabControl, this, e));
		}

		/// <summary>
		/// Applies the "Notebook" draw styles to the tabs, colors the spacer with this window's
		/// draw style, and lets each page refresh its panel. Does nothing before the tab control
		/// exists.
		/// </summary>
		private void SetTabsStyle()
		{
			if (m_TabControl == null)
			{
				return;
			}

			m_TabControl.SetFromDrawStyles("Notebook");
			
			DrawStyle ds = MziGui.Application.GetDrawStyle(this);
			m_TabSpacePanel.BackColor = ds.BackColor;

			SetTabPagesPanel();
		}

		/// <summary>
		/// Needs m_TabControl to be non-null; both callers check that first. Only MziPageTabPage
		/// children are updated.
		/// </summary>
		private void SetTabPagesPanel()
		{
			foreach (Control c in m_TabControl.Controls)
			{
				MziPageTabPage tp = c as MziPageTabPage;
				if (tp != null)
				{
					tp.SetTabPanel(m_TabControl);
				}
			}
		}

		/// <summary>
		/// Must run before MakeAppMenu or CloneToolStripMenuItem, which read m_MenuDs for colors
		/// and font.
		/// </summary>
		private void SetMenuDrawStyles()
		{
			m_MenuDs = MziGui.Application.GetMenuDrawStyle("Main/");
			m_MenuCheckedDs = MziGui.Application.GetMenuDrawStyle("Main/Checked");
			m_MenuSelectedDs = MziGui.Application.GetMenuDrawStyle("Main/Selected");
			m_MenuBorderDs = MziGui.Application.GetMenuDrawStyle("Main/Border");
		}

		/// <summary>
		/// Sizes the clock item to its current label text plus 5 pixels in the Clock style font.
		/// With AutoSize off, the width stays at that value.
		/// </summary>
		private void SetClockStyle()
		{
			if (m_ClockMenuItem == null)
			{
				return;
			}
			DrawStyle ds = MziGui.Application.GetDrawStyle("Clock");
			m_ClockMenuItem.BackColor = ds.BackColor;
			m_ClockMenuItem.ForeColor = ds.ForeColor;
			m_ClockMenuItem.Font = ds.Font;
			Size sz = TextRenderer.MeasureText(m_ClockMenuItem.Label.Text, m_ClockMenuItem.Font);
			m_ClockMenuItem.AutoSize = m_ClockMenuItem.Label.AutoSize = false;
			m_ClockMenuItem.Width = m_ClockMenuItem.Label.Width = sz.Width + 5;

			m_ClockMenuItem.Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		}

		/// <summary>
		/// Status colors use the foreground colors of the Status/Ok, Status/Warning and
		/// Status/Error styles. The width is the status label text's width plus 5, and the height
		/// is two label heights plus 2. A text measuring 80x15 gives width 85, labels 15 high and a
		/// strip 32 high.
		/// </summary>
		private void SetClockAndStatusStyle()
		{
			if (m_ClockAndStatusMenuItem == null)
			{
				return;
			}
			DrawStyle ds = MziGui.Application.GetDrawStyle("Clock");
			m_ClockAndStatusMenuItem.BackColor = ds.BackColor;
			m_ClockAndStatusMenuItem.ForeColor = ds.ForeColor;
			m_ClockAndStatusMenuItem.Font = ds.Font;
			
			// status colors
			DrawStyle dsOk = MziGui.Application.GetDrawStyle("Status/Ok");
			DrawStyle dsWarning = MziGui.Application.GetDrawStyle("Status/Warning");
			DrawStyle dsError = MziGui.Application.GetDrawStyle("Status/Error");

			m_ClockAndStatusMenuItem.ColorOK = dsOk.ForeColor;
			m_ClockAndStatusMenuItem.ColorWarning = dsWarning.ForeColor;
			m_ClockAndStatusMenuItem.ColorError = dsError.ForeColor;

			Size sz = TextRenderer.MeasureText(m_ClockAndStatusMenuItem.StatusLabel.Text, m_ClockAndStatusMenuItem.StatusLabel.Font);
			m_ClockAndStatusMenuItem.ClockLabel.AutoSize = m_ClockAndStatusMenuItem.StatusLabel.AutoSize = m_ClockAndStatusMenuItem.AutoSize = false;
			m_ClockAndStatusMenuItem.Width = m_ClockAndStatusMenuItem.ClockLabel.Width = m_ClockAndStatusMenuItem.StatusLabel.Width = sz.Width + 5;
			m_ClockAndStatusMenuItem.ClockLabel.Height = m_ClockAndStatusMenuItem.StatusLabel.Height = sz.Height;
			m_ClockAndStatusMenuItem.Height = sz.Height *2 + 2;
			m_ClockAndStatusMenuItem.ClockLabel.TextAlign = m_ClockAndStatusMenuItem.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		}


		public void ShowProperties()
		{
			Application.ShowPropertiesForObject(this);
		}

	  /// <summary>
	  /// Raised by SetText when the form text changes and by SetIcon on every call.
	  /// </summary>
	  public event EventHandler PropertyChanged;


	  protected void OnPropertyChanged()
	  {
		  PropertyChanged?.Invoke(this, EventArgs.Empty);
	  }


	  /// <summary>
	  /// Rebuilds m_OtherZonesForMenu as a side effect.
	  /// </summary>
	  private bool AnyOtherZone => (GetOtherZonesMenu()).Count > 0;

	  /// <summary>
	  /// Lists the zones that do not contain this window and stores them in m_OtherZonesForMenu, so
	  /// the AddToZone(n) command finds zone n. Indices count only listed zones: with zones A, B
	  /// and C and the window in B, A becomes AddToZone(0) and C becomes AddToZone(1). When the
	  /// window is in every zone, the count check skips the scan and the list is empty.
	  /// </summary>
	  private LanralinAttribsList GetOtherZonesMenu()
		{
			LanralinAttribsList res = new LanralinAttribsList();
			if (m_OtherZonesForMenu == null)
			{
				m_OtherZonesForMenu = new List<MziZone>();
			}
			m_OtherZonesForMenu.Clear();

			IApplication app = MziGui.Application;
			if ((Zones.Count < app.ZoneCollection.Count))
			{
				foreach (MziZone z in app.ZoneCollection)
				{
					if (!IsInZone(this, z))
					{
						m_OtherZonesForMenu.Add(z);
						int last = m_OtherZonesForMenu.Count - 1;
						Dictionary<string, object> d = new Dictionary<string, object>();
						
						d.Add("name", string.Format("AddToZone{0}", last));
						d.Add("command", string.Format("AddToZone({0})", last));
						d.Add("text", z.Caption);
						d.Add("image", z.Image);

						res.Add(d);
					}
				}
			}
			return res;
		}

	  /// <summary>
	  /// Lists every zone with command getzone(i), where i is its position in ZoneCollection; that
	  /// is the form OnStartMenuMouseUp looks for in an item's Tag. The selected zone gets
	  /// check.png, and every other zone gets empty.png.
	  /// </summary>
	  private LanralinAttribsList GetCurrentZonesMenu()
	  {
		  LanralinAttribsList res = new LanralinAttribsList();
		  IApplication app = MziGui.Application;
		  for (int i = 0; i < app.ZoneCollection.Count; i++)
		  {
			  MziZone z = app.ZoneCollection[i];

        Dictionary<string, object> d = new Dictionary<string, object>();

        d.Add("name", $"getzone{i}");
        d.Add("command", $"getzone({i})");
        d.Add("text", z.Caption);
			  string imageName = (z) == app.ZoneCollection.SelectedZone ? "check.png" : "empty.png";
			  d.Add("image", ImageLoader.Load(imageName, true));
			  res.Add(d);
		  }
		  return res;
	  }

	  private bool AnyZone
	  {
		  get
		  {
			  return (MziGui.Application.ZoneCollection.Count > 0);
		  }
	  }


	  /// <summary>
	  /// This window contributes no commands; each call returns a new empty list.
	  /// </summary>
	  public List<ICommand> GetCurrentCommands(object caller)
		{
			return new List<ICommand>();
		}

		/// <summary>
		/// Returns the full form text built by SetText, not just Caption.
		/// </summary>
		public override string ToString()
		{
			InternalLoadProperties();
			return Text;
		}

		/// <summary>
		/// Caption is the short name; SetText builds the longer form text from it. When no caption
		/// has been set, the getter returns that full form text instead. Setting an equal value
		/// does nothing.
		/// </summary>
		[GlobalizedDisplayName("כותרת")]
    [GlobalizedCategory("Properties")]
    public string Caption
		{
			get
			{
				InternalLoadProperties();
				return m_Caption ?? base.Text;
			}
			set
			{
				if (m_Caption == value)
					return;
				m_Caption = value;
				SetText(m_Caption);
			}
		}

		private delegate void VoidDelegateString(string s);
		
		/// <summary>
		/// Calls itself through Invoke when it is off the UI thread. Builds the application caption
		/// and " - ", then, when a zone is selected, a fixed zone word, the zone caption and " - ",
		/// then text. Application "App", zone "North" and caption "Book 2" give "App - " + zone
		/// word + " North - Book 2". Empty text is ignored, and PropertyChanged fires only when the
		/// form text actually changes.
		/// </summary>
		private void SetText(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			if (InvokeRequired)
			{
				VoidDelegateString del = new VoidDelegateString(SetText);
				Invoke(del, new object[] { text });
				return;
			}
			MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
			string s = ((IMziObject)MziGui.Application).Caption + " - ";
			if (zone != null)
			{
				s += "אזור " + zone.Caption + " - ";
			}
			s += text;
			text = s;

			InternalLoadProperties();
			
			if (base.Text == text)
			{
				return;
			}
			base.Text = text;
			OnPropertyChanged();
		}

		/// <summary>
		/// A null icon keeps the current one, but PropertyChanged is still raised.
		/// </summary>
		private void SetIcon(Icon icon)
		{
			InternalLoadProperties();
			if (icon != null)
			{
				Icon = icon;
			}
			OnPropertyChanged();
		}

		/// <summary>
		/// Changing the value rebuilds the menu only once it has been built; before that, the first
		/// MakeAppMenu reads the new value.
		/// </summary>
		[Saveable]
		[DefaultValue(true)]
		public bool HasHorizontalMenu
		{
			get
			{
				return m_HasHorizontalMenu;
			}
			set
			{
				if (m_HasHorizontalMenu == value)
				{
					return;
				}
				m_HasHorizontalMenu = value;
				if (m_BarStripHost == null)
				{
					return;
				}
				MakeAppMenu();
			}
		}

		/// <summary>
		/// Each zone appears once, even when several of its views show this window.
		/// </summary>
		public ReadOnlyCollection<MziZone> Zones
		{
			get
			{
				IApplication app = MziGui.Application;
				Collection<MziZone> col = new Collection<MziZone>();
				foreach (MziZone z in app.ZoneCollection)
				{
					foreach (MziNotebookView v in z.WindowViewCollection)
					{
						if (v.MziNotebook == this)
						{
							col.Add(z);
							break;
						}
					}
				}
				return new ReadOnlyCollection<MziZone>(col);
			}
		}
		
		/// <summary>
		/// Each zone caption is followed by ';', as in "A;B;". A window in no zone gets a localized
		/// text instead.
		/// </summary>
		[GlobalizedDisplayName("אזורים")]
    [GlobalizedCategory("Properties")]
    public string ZoneNames
		{
			get
			{
				InternalLoadProperties();
				ReadOnlyCollection<MziZone> col = Zones;
				if (col.Count == 0)
				{
					return Locale.GetString("לא שייך לאף אזור");
				}
				StringBuilder sb = new StringBuilder();
				foreach (MziZone z in col)
				{
					sb.Append(z.Caption);
					sb.Append(';');
				}
				return sb.ToString();
			}
		}


		public static bool IsInZone(MziNotebook window, MziZone zone)
		{
			return (GetViewForZone(window, zone) != null);
		}

		/// <summary>
		/// Returns the first view in zone that shows window, or null when the zone is null or has
		/// no such view.
		/// </summary>
		private static MziNotebookView GetViewForZone(MziNotebook window, MziZone zone)
		{
			if (zone == null)
			{
				return null;
			}
			foreach (MziNotebookView v in zone.WindowViewCollection)
			{
				if (v.MziNotebook == window)
				{
					return v;
				}
			}
			return null;
		}

    [GlobalizedDisplayName("דפים")]
    [Saveable]
		[AceObject]
		public MziPageViewCollection PageViewCollection
		{
			get
			{
				InternalLoadProperties();
				return m_AcePageViewCollection;
			}
		}
	
		/// <summary>
		/// Reads -1 before the tab control exists. Setting a new value creates the tab control if
		/// needed, selects the tab by index and mirrors its page view into the collection. An index
		/// that yields no tab changes only the tab control.
		/// </summary>
		[Saveable]
		public int SelectedIndex
		{
			get
			{
				if (m_TabControl == null)
				{
					return -1;
				}
				return m_TabControl.SelectedIndex;
			}
			set
			{
				if (SelectedIndex == value)
					return;
				EnsureTabControlCreated();
				m_TabControl.SelectedIndex = value;
				UltraTab tab = m_TabControl.SelectedTab;
				if (tab == null)
				{
					return;
				}
				MziPageTabPage page = tab.TabPage as MziPageTabPage;
				if (page == null)
				{
					return;
				}
				m_AcePageViewCollection.SelectedPageView = page.AcePageView;
			}
		}

    /// <summary>
    /// Returns the window's existing view in the zone if there is one. Returns null when the zone
    /// already holds MziGui.MaxAllowedNotebooks windows. Adding a window makes that zone the
    /// selected one.
    /// </summary>
    public MziNotebookView AddToZone(MziZone zone)
		{
			MziNotebookView v = null;

			InternalLoadProperties();
			v = GetViewForZone(this, zone);
			if (v != null)
			{
				return v;
			}

			// With MaxAllowedNotebooks at 4 and 4 views already in the zone, nothing is added.
			if (zone.WindowViewCollection.Count >= MziGui.MaxAllowedNotebooks)
			{
				return null;
			}

			v = new MziNotebookView();
			v.MziNotebook = this;
			zone.WindowViewCollection.Add(v);
			MziGui.Application.ZoneCollection.SelectedZone = zone;
			return v;
		}        

    public event EventHandler CaptionChanged;
		
		
		/// <summary>
		/// Handles the appended Properties item and still passes every message to the base, so the
		/// standard system commands keep working.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_SYSCOMMAND)
			{
				if (m.WParam.ToInt32() == SYSMENU_PROPERTIES_ID)
				{
					ShowProperties();
				}
			}

			base.WndProc(ref m);
		}


		/// <summary>
		/// Runs after base.OnHandleCreated, so the handle and its system menu exist. A separator
		/// and the Properties item are appended each time a handle is created.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			IntPtr hSysMenu = GetSystemMenu(this.Handle, false);
			AppendMenu(hSysMenu, MF_SEPARATOR, 0, String.Empty);
			AppendMenu(hSysMenu, MF_STRING, SYSMENU_PROPERTIES_ID, "מאפיינים");
		}

		private bool m_ActiveStatus = false;

		public bool ActiveStatus => m_ActiveStatus;

	  /// <summary>
	  /// Stores the flag and passes it to the selected page only. A repeated call with the same
	  /// value does nothing.
	  /// </summary>
	  public void SetActiveStatus(bool status)
		{
			if (m_ActiveStatus == status)
				return;
			
			m_ActiveStatus = status;
			
			MziPageView pageView = PageViewCollection.SelectedPageView;
			if (pageView == null)
			{
				return;
			}

			MziPage page = pageView.MziPage;
			if (page == null)
			{
				return;
			}
			page.SetActiveStatus(status);
		}

		/// <summary>
		/// Uses the same early return as SetActiveStatus, but passes the flag to every page in the
		/// collection.
		/// </summary>
		public void SetActiveStatusAllPages(bool status)
		{
			if (m_ActiveStatus == status)
				return;
			
			m_ActiveStatus = status;

			foreach (MziPageView pageView in PageViewCollection)
			{
				if (pageView != null)
				{
					MziPage page = pageView.MziPage;
					if (page != null)
					{
						page.SetActiveStatus(status);
					}
				}
			}
		}
		
		/// <summary>
		/// Acts only when this window has a view in the selected zone.
		/// </summary>
		public void MaximizeInScreen()
		{
			MziNotebookView v = GetViewForZone(this, Application.ZoneCollection.SelectedZone);
			if (v == null)
			{
				return;
			}
			v.MaximizeInScreen();
		}


		/// <summary>
		/// F1 always goes to the application's help. Other keys go to ProcessMziKey first. If that
		/// leaves a key unhandled and a page is selected, Escape closes details windows in the
		/// selected zone, one or all depending on CloseAllDetailsOnEsc, and false is still returned
		/// so normal key processing continues.
		/// </summary>
		protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
		{
			if (keyData == Keys.F1)
			{
				MziGui.Application.ProvideHelp();
				return true;
			}
			if (MziGui.Application.ProcessMziKey(this, ref msg, keyData))
			{
				return true;
			}
			MziPageView pv = PageViewCollection.SelectedPageView;
			if (pv == null)
			{
				return false;
			}
			MziPage page = pv.MziPage;
			if (page == null)
			{
				return false;
			}
			XMziBar bar = MziGui.Application.AceBar;
			
			if (keyData == Keys.Escape)
			{
				CloseDetailsWindowView(MziGui.Application.ZoneCollection.SelectedZone, this, MziGui.Application.Options.CloseAllDetailsOnEsc);

			}


			return false;
		}

		/// <summary>
		/// Lets other controls route keys through this window's command-key handling.
		/// </summary>
		public bool ProcessKey(ref Message msg, Keys keyData)
		{
			return ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// The application's wheel handler gets the first chance; the base scrolls only when that
		/// handler does not claim the event.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (MziGui.Application.ProcessMouseWheel(this, e))
			{
				return;
			}
			base.OnMouseWheel(e);
		}

		/// <summary>
		/// Closes details windows in two tiers. First come the zone's notebook views whose notebook
		/// is a details window: with all, every one is removed; otherwise only the last one in the
		/// collection is removed. Only when no view was picked, which is always the case with all,
		/// and book is given, does it move on to the frames in the mesh of book's selected page,
		/// and it then refocuses book.
		/// </summary>
		public static void CloseDetailsWindowView(MziZone zone, MziNotebook book, bool all, bool forceClose = false)
		{
			// Works on a copy of the views, because removing views changes the collection during
			// the loop.
			MziNotebookView[] arr = new MziNotebookView[zone.WindowViewCollection.Count];
			zone.WindowViewCollection.CopyTo(arr, 0);

			MziNotebookView theOne = null;
			foreach (MziNotebookView v in arr)
			{
				MziNotebook w = v.MziNotebook;
				if (w != null && w.IsDetailsWindow)
				{
					if (all)
					{
						v.InternalRemoveWindowView();
					}
					else
					{
						theOne = v;
					}
				}
			}

			if (theOne != null && !all)
			{
        theOne.InternalRemoveWindowView();
			}

      if (theOne == null && book != null)
			{
				MziFrameWin theOneFrame = null;
				MziFrameWin win = null;
				MziMesh mesh = book.PageViewCollection.SelectedPageView.MziPage.MziMesh;
				if (mesh == null)
				{
					return;
				}
        // Scanning from the last frame down, closable frames close together with all. Without all,
        // only the one nearest index 0 closes, and the one picked before it becomes win. With
        // frames [details F0, normal F1, details F2], F0 closes and F2 is brought to front.
        for (int k = mesh.AceFrameWinCollection.Count - 1; k >= 0; k--)
				{
					MziFrameWin w = mesh.AceFrameWinCollection[k];
					// A frame is kept when it is neither a details frame nor, with all, marked
					// PlsCloseAll, or when it disallows auto close and forceClose is false.
					if (!(w.IsDetails || (all && w.PlsCloseAll)) || (!forceClose && !w.AllowAutoClose))
					{
						win = w;
					}
					else if (all)
					{
						w.Close();
					}
					else
					{
						if (theOneFrame != null)
						{
							win = theOneFrame;
						}
						theOneFrame = w;
					}
				}
				if (theOneFrame != null && !all)
				{
					theOneFrame.Close();
				}
				if (win != null)
				{
					win.BringToFrontGently();
				}
				
				
				// get back the focus
				book.Activate();
				book.Focus();
			}
		}

    /// <summary>
    /// Any value other than None hides the tab header when the tab control already exists.
    /// MakeAppMenu builds no menu for such windows.
    /// </summary>
    [GlobalizedDisplayName("חלון פרטים")]
    [Saveable]
		[DefaultValue(DetailsWindowType.None)]
		public DetailsWindowType DetailsType
		{
			get
			{
				return m_DetailsWindowType;
			}
			set
			{
				m_DetailsWindowType = value;
				if (value != DetailsWindowType.None)
				{
					if (m_TabControl != null)
					{
						m_TabControl.HideTabHeader(true);
					}
				}
			}
		}

		public bool IsDetailsWindow => m_DetailsWindowType != DetailsWindowType.None;

	  private DetailsWindowType m_DetailsWindowType = DetailsWindowType.None;
		private string m_DetailsValue = "";
		private object m_Item;

    [Saveable]
		public string DetailsValue
		{
			get
			{
				return m_DetailsValue;
			}
			set
			{
				m_DetailsValue = value;
			}
		}
		/// <summary>
		/// Returns null for a window that is not a details window, even when a value was stored.
		/// </summary>
		public object Item
		{
			get 
			{
				if (!IsDetailsWindow)
				{
					return null;
				}
				return m_Item;
			}
			set { m_Item = value; }
		}

		internal static void ShowProtectedMessgae()
		{
			AceMessageBox.Show("מצב נעול", "כדי לשחרר את הנעילה יש לגשת לתפריט החלון הנמצא למעלה בצד שמאל");
		}
		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// The new window goes through the constructor, so it gets a new count and raises
		/// WindowCreated. Each page view is cloned and its page appended in order before the
		/// orientation and selection are copied. The menu flag is set on the field, so no rebuild
		/// is triggered, and CopyBarTicker then builds the clone's menu if needed.
		/// </summary>
		public MziNotebook Clone()
		{
			MziNotebook res = new MziNotebook();
			res.Caption = Caption;
			res.Bounds = Bounds;
			res.m_DetailsWindowType = DetailsType;
			res.m_DetailsValue = DetailsValue;
			
			foreach (MziPageView pv in m_AcePageViewCollection)
			{
				MziPageView apv = pv.Clone();
				res.InternalAddPage(apv.MziPage, -1);
			}
			res.TabOrientation = TabOrientation;
			res.SelectedIndex = SelectedIndex;
			res.m_HasHorizontalMenu = HasHorizontalMenu;
			CopyBarTicker(this, res);
			return res;
		}

		/// <summary>
		/// Acts only when the source has a ticker host. A destination without a menu gets its draw
		/// styles and menu built first. MakeAppMenu can still leave it without a host, for a
		/// details window or a missing ticker description, and then nothing is copied. Settings
		/// travel as the source ticker's XML element loaded into the destination control.
		/// </summary>
		internal static void CopyBarTicker(MziNotebook src, MziNotebook dest)
		{
			if (src.m_BarStripHost != null)
			{
				if (dest.m_BarStripHost == null)
				{
					dest.SetMenuDrawStyles();
					dest.MakeAppMenu();
				}
				if (dest.m_BarStripHost != null)
				{
					XmlDocument doc = new XmlDocument();
					IMziControl src1 = src.m_BarStripHost.Control as IMziControl;
					IMziControl dest1 = dest.m_BarStripHost.Control as IMziControl;
					if (src1 != null && dest1 != null)
					{
						ISaveable ss = dest1;
						ss.LoadFromElement(src1.GetXmlElement(doc));
					}
				}
			}
		}

		public bool DoSave => true;

		public override XmlElement GetXmlElement(XmlDocument doc)
		{
      return GetXmlElement(doc, SaveableOption.Default);
		}

    /// <summary>
    /// While XML is assigned but not yet loaded, the element is copied as-is (name, attributes and
    /// inner XML) into doc, so a window that was never opened saves unchanged. Otherwise
    /// SaveableHelper writes the saveable properties plus Id, after Serializing has been raised.
    /// </summary>
    public XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
    {
      XmlElement el;
      if (m_Status == LoadStatus.XmlAssigned)
      {
        el = doc.CreateElement(m_AssignedXml.Name);
        foreach (XmlAttribute attr in m_AssignedXml.Attributes)
        {
          el.SetAttribute(attr.Name, attr.Value);
        }
        el.InnerXml = m_AssignedXml.InnerXml;
        return el;
      }
      SaveableHelper sh = new SaveableHelper(this);
      sh.WhiteList.Add("Id");

      Serializing?.Invoke(this, EventArgs.Empty);

      el = sh.GetXmlElement(doc);
      // The bar ticker is saved as a child element. MakeAppMenu later looks it up by the child
      // name "Solvelin.Ace.UI.BarTicker" in the assigned XML.
      if (m_BarStripHost != null && m_BarStripHost.Control != null)
      {
        IMziControl ctl = m_BarStripHost.Control as IMziControl;
        if (ctl != null)
        {
          XmlElement xmlBarTicker = ctl.GetXmlElement(doc);
          el.AppendChild(xmlBarTicker);
        }
      }
      return el;
    }


    public event EventHandler Serializing;

		private XmlElement m_AssignedXml;

	  /// <summary>
	  /// A visible window, or an application with LazyLoading off, loads the element at once.
	  /// Otherwise only Id is read, so the window can be identified before its other properties
	  /// load on first access.
	  /// </summary>
	  public override void LoadFromElement(XmlElement xmlElement)
		{
			m_AssignedXml = xmlElement;
			m_Status = LoadStatus.XmlAssigned;

			if (Visible || !MziGui.Application.LazyLoading)
			{
				InternalLoadProperties();
			}
			else
			{
				m_Id = xmlElement.GetAttribute("Id");
			}			
		}
		
		private void InternalLoadProperties()
		{
			if (m_Status != LoadStatus.XmlAssigned)
			{
				return;
			}

			if (m_AssignedXml == null)
			{
				return;
			}
			SaveableHelper sh = new SaveableHelper(this);
			m_Status = LoadStatus.XmlLoading;
			sh.LoadProperties(m_AssignedXml);
			m_Status = LoadStatus.XmlLoaded;
		}

    private string m_Id = null;
		public string Id
		{
			get
			{
				// the object id must have a general text
				// based upon the original type
				if (string.IsNullOrEmpty(m_Id))
				{
					// The result has the form "<full type name>.<hash>", for example
					// "Solvelin.Ace.UI.MziNotebook.12345678".
					m_Id = string.Format("{0}.{1}", GetType().FullName, GetHashCode());
				}
				return m_Id;
			}
			protected internal set
			{
				m_Id = value;
			}
		}
		
					
		internal void AdjustText()
		{
			MziNotebookView v = GetViewForZone(this, MziGui.Application.ZoneCollection.SelectedZone);
		}

		private LanralinAttribsList GetUserTemplateMenus()
		{
			return MziSplitterPanel.GetUserTemplateMenus();
		}

    /// <summary>
    /// Dispatches window menu commands. The four open commands differ in two flags: template is set
    /// for OpenTemplate and OpenFloatingTemplate, and floating is set for the two Floating
    /// commands. Commands matching the "zone:" or "mesh:" patterns go to MenuClickZone or
    /// MenuClickMesh. Anything else goes to the base class.
    /// </summary>
    public override void MenuClick(string component, string cmd, string parm)
    {
      switch (cmd)
      {
        case "OpenTemplate":
        case "NewControl":
        case "OpenFloatingTemplate":
        case "NewFloatingControl":
          bool template = cmd == "OpenTemplate" || cmd == "OpenFloatingTemplate";
          bool floating = cmd == "OpenFloatingTemplate" || cmd == "NewFloatingControl";

          OpenArticleFromFile(parm, template, floating);
          break;
        case "BrowseTemplate":
          BrowseForTemplate();
          break;
        case "AddToZone":
          int index;
          // parm indexes the list from the last GetOtherZonesMenu call. With two listed zones, "1"
          // picks the second, while "2" or a non-number throws AceException.
          if (!int.TryParse(parm, out index) || m_OtherZonesForMenu == null || index >= m_OtherZonesForMenu.Count)
          {
            throw new AceException("MziNotebook: invalid menu for Zone");
          }
          MziZone z = m_OtherZonesForMenu[index];
          AddToZone(z);
          break;
        case "Rename":
          string caption = MziGui.RenameDialogBox("שנה שם דפדפת", Caption);
          if (!String.IsNullOrEmpty(caption))
          {
            Caption = caption;
          }
          break;
        case "HorizontalMenu":
          HasHorizontalMenu = !HasHorizontalMenu;
          break;
        // Appends a fresh page without the undo list and, when NewPageWithFloatingWindow is set,
        // opens a frame window in its mesh. It then flashes the page's new-frame button and text
        // with the value 1500.
        case "NewPage":
          MziPageView pv = InternalAddPage(null, -1);
          if (pv == null || pv.MziMesh == null)
          {
            break;
          }
          if (MziGui.NewPageWithFloatingWindow)
          {
            pv.MziMesh.OpenNewFrameWindow();
          }
          MziPage page = MziPage.GetPage(pv.MziMesh);
          if (page != null)
          {
            CommandToolStripButton m = page.FindToolStripButton(MziMesh.NewFrameWindowCaption);
            if (m != null)
            {
              page.FlashToolStripButtonAndText(m, 1500);
            }
          }
          break;
        case "OpenTool":
          {
            MziPage p = PageViewCollection.SelectedPageView.MziPage;
            if (p == null)
            {
              break;
            }
            string s = parm;
            if (string.IsNullOrEmpty(s))
            {
              break;
            }
            // Names that do not start with "." get the "Solvelin.Ace.UI." namespace added in
            // front.
            if (s != (rx)@"^\.")
            {
              s = "Solvelin.Ace.UI." + s;
            }

            p.OpenTool(MziGui.Application.AceControlsManager.GetMziControlDescription(s));
            break;
          }
        case "Style":
          MziGui.Application.ShowStyleDialog(this);
          break;
        case "Properties":
          MziGui.Application.ShowPropertiesForObject(this);
          break;
        default:
          if (cmd != null && cmd == (rx)"^zone:")
          {
            MenuClickZone(component, rx.Post, parm);
            break;
          }
          if (cmd != null && cmd == (rx)"^mesh:")
          {
            MenuClickMesh(component, rx.Post, parm);
            break;
          }
          base.MenuClick(component, cmd, parm);
          break;
      }
    }

    /// <summary>
    /// Non-template commands, and templates that fail to load, close the new article and fall back
    /// to MziSplitterPanel.OpenNewControlFromMenu. A loaded template opens floating in the selected
    /// page's mesh, and the parsed adjust settings and data object are applied afterwards.
    /// </summary>
    private void OpenArticleFromFile(string parm, bool template, bool floating)
    {
      MziPage page = PageViewCollection.SelectedPageView.MziPage;
      if (page == null)
      {
        return;
      }
      MziMesh mesh = page.MziMesh;
      if (mesh == null)
      {
        return;
      }

      string moduleName, adjustWith, adjustTo;
      IDataObject dataObject = null;
      MziSplitterPanel.ParseOpenCommandParameters(parm, out moduleName, out adjustWith,
        out adjustTo, ref dataObject);
      
      MziArticle a = new MziArticle();
      if (!template || !a.LoadArticleTemplate(moduleName, true))
      {
        a.Close();
        MziSplitterPanel.OpenNewControlFromMenu(null, parm, null, template, true);
        return;
      }

      OpenFloatingArticle(mesh, a, true);
      a.SetOpenCommandProperties(adjustWith, adjustTo, dataObject);
    }

    /// <summary>
    /// Adds a new frame to the mesh. With a stored jumpout rectangle, the frame takes the
    /// rectangle's size plus its own border and caption: a 300x200 rectangle with 8x30 of
    /// non-client space gives 308x230, placed at the rectangle's location. Otherwise a default
    /// floating location is used. With show set, the frame is brought to front and the mesh's
    /// AssureZOrder runs.
    /// </summary>
    public static MziFrameWin OpenFloatingArticle(
      MziMesh mesh, MziArticle a, bool show = true)
    {
      MziFrameWin w = new MziFrameWin();
      mesh.Controls.Add(w);
      if (!a.JumpoutRectangle.IsEmpty)
      {
        int width = (w.Width - w.ClientRectangle.Width);
        int height = (w.Height - w.ClientRectangle.Height);
        w.Size = new Size(a.JumpoutRectangle.Width + width, a.JumpoutRectangle.Height + height);
        w.Location = a.JumpoutRectangle.Location;
      }
      else
      {
        w.Location = MziControlHelper.GetFloatingDefaultLocation(mesh, w.Width, w.Height);
      }
      w.MziSplitterPanel.InternalAddArticle(a);

      if (show)
      {
        w.BringToFront();
        mesh.AssureZOrder();
      }
      return w;
    }


    /// <summary>
    /// Creates the user Templates and Templates\Details folders if needed and opens the file dialog
    /// in Templates. Nothing opens unless the selected page has a mesh. A file that loads as an
    /// article opens floating. Otherwise the file is tried as an MziObjectTemplate; a throw or a
    /// null result is logged or shown as an error, and a loaded template opens through
    /// MziSplitterPanel.
    /// </summary>
    public void BrowseForTemplate()
    {
      const string tfname = "Templates";
      const string tfname1 = @"Templates\Details";
      AceFile.Instance.CreateUserFolder(null, tfname);
      AceFile.Instance.CreateUserFolder(null, tfname1);

      OpenFileDialog ofd = new OpenFileDialog();
      ofd.Filter = "Template files (*.template)|*.template|All files (*.*)|*.*";
      ofd.InitialDirectory = System.IO.Path.Combine(AceFile.Instance.UserAppData, tfname);
      ofd.Title = "בחר קובץ";
      ofd.FilterIndex = 0;
      ofd.RestoreDirectory = true;
      if (ofd.ShowDialog() != DialogResult.OK)
      {
        return;
      }
      string fname = ofd.FileName;

      MziPage page = PageViewCollection.SelectedPageView.MziPage;
      if (page == null)
      {
        return;
      }
      MziMesh mesh = page.MziMesh;
      if (mesh == null)
      {
        return;
      }

      MziArticle a = new MziArticle();
      if (!a.LoadArticleFromFile(fname, null, true))
      {
        a.Close();
        MziObjectTemplate tmpl = null;
        bool fileOpened = true;
        try
        {
          tmpl = MziObjectTemplate.Load(fname);
          fileOpened = tmpl != null;
        }
        catch (Exception ex)
        {
          fileOpened = false;
          Logger.WriteInfo("Failed to load template from {0}. {1}",
            fname, ex.Message);
        }
        if (!fileOpened)
        {
          AceMessageBox.Show("שגיאה", "לא ניתן לפתוח את הקובץ {0}", fname);
          return;
        }
        MziSplitterPanel.OpenNewTemplate(null, tmpl, null, null, false);
        return;
      }

      OpenFloatingArticle(mesh, a);
    }

    /// <summary>
    /// Forwards the command to the mesh of the selected page, if there is one.
    /// </summary>
    private void MenuClickMesh(string component, string cmd, string parm)
		{
			MziPage page = PageViewCollection.SelectedPageView.MziPage;
			if (page == null)
			{
				return;
			}
			MziMesh imesh = page.MziMesh;
			if (imesh == null)
			{
				return;
			}
			imesh.MenuClick(component, cmd, parm);
		}

		/// <summary>
		/// Acts on the selected zone and does nothing without one. GetWindows brings the view at
		/// the parsed index to front. NewZone adds this window to whichever zone is selected after
		/// the new zone is created. Remove runs only when more than one zone exists, so at least
		/// one zone remains. Unknown commands go to the zone.
		/// </summary>
		private void MenuClickZone(string component, string cmd, string parm)
		{
			MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
			if (zone == null)
			{
				return;
			}
			switch (cmd)
			{
				case "BringToFront":
					zone.BringToFront(true);
					break;
				case "GetWindows":
					int index = 0;
					if (int.TryParse(parm, out index))
					{
						zone.BringWindowToFront(zone.WindowViewCollection[index], true);
					}
					break;
				case "AddWindow":
					zone.AddWindow(this);
					break;
				case "TileVertically":
					zone.TileVertically();
					break;
				case "TileHorizontally":
					zone.TileHorizontally();
					break;
				case "SwitchScreens":
					zone.SwitchScreens();
					break;
				case "SwitchTo":
					zone.SwitchTo();
					break;
				case "NewZone":
          MziGui.Application.NewZone();
					zone = MziGui.Application.ZoneCollection.SelectedZone;
					if (zone != null)
					{
						zone.AddWindow(this);
					}
					break;
				case "RenameZone":
					zone.Caption = MziGui.RenameDialogBox("שנה שם אזור", zone.Caption);
					break;
				case "Remove":
					if (MziGui.Application.ZoneCollection.Count > 1)
					{
						zone.Remove(false);
					}
					break;
				default:
					zone.MenuClick(component, cmd, parm);
					break;
			}
		}


		/// <summary>
		/// Clicks on the shown menu come back to this window's MenuClick.
		/// </summary>
		public void ShowMenu(string component, Point at)
		{
			LanralinMenuManager.Instance.ShowMenu(this, component, at, this.MenuClick);
		}

    public void ShowMenu(Control c, object obj, string component, Point at)
    {
      LanralinMenuManager.Instance.ShowMenu(c, obj, component, at, this.MenuClick);
    }

    /// <summary>
    /// Lists one entry per view in the selected zone, with command zone:GetWindows(k), where k is
    /// the view's position; the third view gives zone:GetWindows(2).
    /// </summary>
    private LanralinAttribsList GetZoneNotebooks()
		{
			LanralinAttribsList res = new LanralinAttribsList();
			MziNotebookViewCollection col = MziGui.Application.ZoneCollection.SelectedZone.WindowViewCollection;
			for (int k = 0; k < col.Count; k++)
			{
				MziNotebookView v = col[k];
				Dictionary<string, object> d = new Dictionary<string, object>();
				string name = string.Format("GetWindows{0}", k);
				string cmd = string.Format("zone:GetWindows({0})", k);
				d.Add("name", name);
				d.Add("command", cmd);
				d.Add("text", v.Caption);
				res.Add(d);
			}
			return res;
		}
  }
}
