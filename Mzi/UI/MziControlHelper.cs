using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Solvelin;
using Solvelin.Ace;
using Solvelin.Ace.UI;
using Lanralin.Windows;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Usefull methods for AceControl
	/// </summary>
	public static class MziControlHelper
	{
		/// <summary>
		/// Get AceDrawnPanels for control
		/// </summary>
		/// <param name="aceControl"></param>
		/// <returns></returns>
		public static DrawnPanelCollection GetDrawnPanels(IMziControl aceControl)
		{
			Control c = aceControl as Control;
			if (c == null) return null;
			
			MziPage page = MziPage.GetPage(c);
			if (page == null) return null;
			
			return page.DrawnPanelCollection;
		}
		
		public static ToolStripItem GetToolStripItem(IMziControl aceControl, PropertyInfo pi)
		{
			if (aceControl == null || pi == null) return null;
			MziControlView aceControlView = MziControlView.GetMziControlView(aceControl);
			if (aceControlView == null) return null;
			ToolBarsManager tbm = aceControlView.ToolBarsManager;
			if (tbm == null || tbm.PropertyMapping == null) return null;
			ToolStripItem toolItem;
			if (!tbm.PropertyMapping.TryGetValue(pi, out toolItem)) return null;
			return toolItem;
		}

        public static ToolStripItem GetToolStripItem(IMziControl aceControl, ICommand command)
        {
			if (aceControl == null || command == null) return null;
			MziControlView aceControlView = MziControlView.GetMziControlView(aceControl);
			if (aceControlView == null) return null;
			ToolBarsManager tbm = aceControlView.ToolBarsManager;
			if (tbm == null) return null;
			ToolStripItem toolItem = null;
			// Unlike the PropertyInfo overload, CommandMapping is not null-checked here.
			if (!tbm.CommandMapping.TryGetValue(command, out toolItem)) return null;
			return toolItem;
        }

        /// <summary>
        /// converts a color in to a link compatible string
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static string Color2LinkString(Color c)
		{
			// Spaces are removed so the color string stays one token.
			return Conv.color2str(c).Replace(" ", "");
		}
		
		public static ICommand GetCommandByCaption(IMziControl aceControl, string caption)
		{
			if (aceControl == null) return null;
			MziControlView aceControlView = MziControlView.GetMziControlView(aceControl);
			if (aceControlView == null) return null;
			ToolBarsManager tbm = aceControlView.ToolBarsManager;
			if (tbm == null) return null;
			foreach(ICommand cmd in tbm.CommandMapping.Keys)
			{
				// The match ignores case. The first matching command in dictionary order wins.
				if (string.Compare(cmd.Caption, caption, true) == 0)
				{
					return cmd;
				}
			}
			return null;
		}

		public static IMziControl CopyControl(IMziControl control)
		{
			// The copy is returned only if the deep copy still implements IMziControl.
			// Otherwise the result is null.
			IMziObject obj = MziObject.DeepCopy(control);
			return obj as IMziControl;
		}

        /// <summary>
        /// gets an image for ace control
        /// </summary>
        public static Image GetMziControlImage(IMziControl control)
        {
            MziControlDescription desc = MziGui.Application.AceControlsManager.GetMziControlDescription(control);
            // Types with no registered description fall back to the image loader.
            if (desc == null) return ImageLoader.GetImageForObject(control);
            return desc.Image;
        }

        /// <summary>
        /// gets an image for ace control
        /// </summary>
        public static Image GetMziControlImage(Type t)
        {
            if (AceControlsManager.IsMziControl(t) == true)
			{
				MziControlAttribute attr = Reflection.GetAttribute(typeof(MziControlAttribute), t) as MziControlAttribute;
				// A type can pass IsMziControl yet carry no attribute, or an attribute that
				// says it is not a control. Both cases use the generic type image.
				if (attr == null || attr.IsMziControl == false)
				{
					return ImageLoader.GetImageForType(t);
				}
				return attr.Image;
            }
            return ImageLoader.GetImageForType(t);
        }
		
		/// <summary>
		/// Activates the aceControls AceSplitterPanel
		/// </summary>
		/// <param name="control"></param>
		public static void ActivatePanel(IMziControl control)
		{
			Control c = control as Control;
			if (c == null) return;
			
			MziMesh aceMesh = MziMesh.GetMesh( c );
			if (aceMesh == null) return;
			
			MziSplitterPanel aceSP = MziSplitterPanel.GetMziSplitterPanel(c);
			if (aceSP == null) return;
			
			aceMesh.ActivePanel = aceSP;
		}

        /// <summary>
        /// If the control is visible, opens its tool window
        /// </summary>
        /// <param name="control"></param>
        /// <param name="aceControlDescription"></param>
        /// <returns></returns>
        public static IMziControl OpenTool(IMziControl control, MziControlDescription aceControlDescription)
        {
            Control c = control as Control;
            if (c == null) return null;

            MziPage aceManager = MziPage.GetPage(c);
            // A control outside any page, for example one from the tree navigator, takes the
            // selected page of the notebook under the control's screen point.
            if (aceManager == null)
            {
                // there is no MziPage there was probably call from tree navigator
                // then take actual one
                MziNotebook window = MziControlHelper.GetNotebook(c.PointToScreen(c.Location));
                if (window != null && window.PageViewCollection != null && window.PageViewCollection.SelectedPageView != null)
                {
                    aceManager = window.PageViewCollection.SelectedPageView.MziPage;
                }
            }

            if (aceManager == null) return null;

            return aceManager.OpenTool(aceControlDescription);
        }

        /// <summary>
        /// Opens single application tool window in screen where is mouse now and
        /// tool will have theme of top most window in the screen.
        /// </summary>
        /// <param name="aceControlType"></param>
        /// <returns></returns>
        public static IMziControl OpenTool(Type aceControlType)
        {
            // The screen is taken from the AceBar location, not from the mouse. A negative id
            // falls back to the first screen.
            int screenId = Window.GetScreenId(MziGui.Application.AceBar.Location);
            if (screenId < 0) screenId = 0;
            MziNotebook win = GetWindowFromScreen(screenId, false);
            if (win == null) return null;
            win.BringToFront();
            // GetWindowFromScreen only returns notebooks with at least one page, but
            // SelectedPageView is not checked for null here.
            MziPage page = win.PageViewCollection.SelectedPageView.MziPage;
            if (page == null) return null;
            return page.OpenTool(MziGui.Application.AceControlsManager.GetMziControlDescription(aceControlType));
        }

        /// <summary>
        /// If the control is visible, gets its tool window
        /// </summary>
        /// <param name="control"></param>
        /// <param name="aceControlDescription"></param>
        /// <returns></returns>
        public static IMziControl GetTool(IMziControl control, MziControlDescription aceControlDescription)
        {
            Control c = control as Control;
            if (c == null) return null;

            MziPage aceManager = MziPage.GetPage(c);
            if (aceManager == null)
            {
                // there is no MziPage there was probably call from tree navigator
                // then take actual one
                MziNotebook window = MziControlHelper.GetNotebook(c.PointToScreen(c.Location));
                if (window != null && window.PageViewCollection != null && window.PageViewCollection.SelectedPageView != null)
                {
                    aceManager = window.PageViewCollection.SelectedPageView.MziPage;
                }
            }

            if (aceManager == null) return null;

            return aceManager.GetTool(aceControlDescription);
        }

        /// <summary>
        /// Get window under given point.
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static MziNotebook GetNotebook(Point pt)
        {
            IntPtr hWnd = Win32.WindowFromPoint(new Win32.POINT { x = pt.X, y = pt.Y });
            if (hWnd == IntPtr.Zero) return null;
            // The value 3 is the GetAncestor "root owner" flag, so an owned or child window
            // resolves to its top form. Only that top-level handle is compared with the notebook
            // handles below.
            hWnd = Win32.GetAncestor(hWnd, 3); // WindowFromPoint may return child window => we need the top form
            if (hWnd == IntPtr.Zero) return null;

            MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
            if (zone == null) return null;
            if (zone.WindowViewCollection == null || zone.WindowViewCollection.Count == 0) return null;
            // Only notebooks of the selected zone are searched. A window of another zone under the
            // point gives null.
            foreach (MziNotebookView winView in zone.WindowViewCollection)
            {
                MziNotebook win = winView.MziNotebook;
                if (win.Handle == hWnd) return win;
            }
            return null;
        }

        /// <summary>
        /// returns the top enabled Window in the given screen
        /// </summary>
        /// <param name="screenId"></param>
        /// <returns></returns>
        private static MziNotebook GetWindowFromScreen(int screenId, bool includeMinimized = true)
        {
            MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
            if (zone == null) return null;
            if (zone.WindowViewCollection == null || zone.WindowViewCollection.Count == 0) return null;
            // The first pass prefers a notebook on the requested screen that has at least one
            // page. A minimized one counts only when includeMinimized is true.
            foreach (MziNotebookView win in zone.WindowViewCollection)
            {
                if (screenId == Window.GetScreenId(win.MziNotebook))
                {
                    if (win.MziNotebook.WindowState != FormWindowState.Minimized || includeMinimized == true)
                    {
                        if (win.MziNotebook.PageViewCollection.Count > 0)
                            return win.MziNotebook;
                    }
                }
            }
            // The fallback takes any notebook of the zone with pages, on any screen, so callers
            // can get a window from a different screen than asked for.
            foreach (MziNotebookView win in zone.WindowViewCollection)
            {
                if (win.MziNotebook.PageViewCollection.Count > 0)
                {
                    if(includeMinimized || win.MziNotebook.WindowState != FormWindowState.Minimized)
                        return win.MziNotebook;
                }
            }

            return null;
        }

        public static void SetActive(IMziControl control)
        {
            Control c = control as Control;
            if (c == null) return;

            MziMesh aceMesh = MziMesh.GetMesh(c);
            MziSplitterPanel aceSP = MziSplitterPanel.GetMziSplitterPanel(c);
            if (aceMesh == null || aceSP == null) return;

            aceMesh.ActivePanel = aceSP;
        }

        /// <summary>
        /// Can be used to ensure, that the user can see the just appeared control
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public static bool IsShown(IMziControl control)
        {
            Control c = control as Control;
            // top container form must be visible + 
            if (c == null) return false;
            // Each check must pass for the control to count as shown: it is created and visible,
            // its top form is visible, it is the selected view of its article, and its page is the
            // notebook's selected page.
            if (c.Created == false || c.Visible == false) return false;
            Control tlc = c.TopLevelControl;
            if (tlc == null || tlc.Visible == false) return false;
            // article active tool must be showing the control +
            MziControlView aceView = MziControlView.GetMziControlView(control);
            if (aceView == null) return false;
            MziArticle aceArticle = MziArticle.GetArticle(c);
            if (aceArticle == null) return false;
            if (aceArticle.ControlViewCollection.SelectedView != aceView) return false;

            // page must be active 
            MziPage aceMgr = MziPage.GetPage(aceArticle);
            if (aceMgr == null) return false;
            MziNotebook win = tlc as MziNotebook;
            if (win == null) return false;
            if (win.PageViewCollection.SelectedPageView.MziPage != aceMgr) return false;
            return true;
        }

        private static bool IsFloatingNear(MziFrameWinCollection frames, Point p, out MziFrameWin fNeer)
        {
            foreach (MziFrameWin v in frames)
            {
                // A frame counts as near only when both its left and top offsets are strictly
                // under the cascade distances, so frames on the same row but far down do not block
                // the spot.
                int dx = Math.Abs(v.Left - p.X);
                int dy = Math.Abs(v.Top - p.Y);
                if (dx < MziGui.Application.Options.XCascade && dy < MziGui.Application.Options.YCascade)
                {
                    fNeer = v;
                    return true;
                }
            }
            fNeer = null;
            return false;
        }

        internal static Point GetFloatingDefaultLocation(MziMesh mesh, int width, int height)
        {
            MziFrameWinCollection frames = mesh.AceFrameWinCollection;
            // The start is centred in the mesh and clamped to 0 when the window is larger than the
            // mesh. For example, a mesh width of 800 and a window width of 400 give X 200.
            int topLeft = ((mesh.Width - width) / 2);
            int dH = ((mesh.Height - height) / 2);
            if (topLeft < 0) topLeft = 0;
            if (dH < 0) dH = 0;
            Point p = new Point(topLeft, dH);
            Point pl = p;
            int iteration = 0;
            MziFrameWin fNeer;
            // Each step moves one cascade offset right and down from the frame found nearby. When
            // an edge is passed the coordinate wraps to 0. For example, with a mesh width of 1000,
            // a window width of 400 and XCascade 20, a frame at Left 590 sends X to 610, which
            // exceeds 600 and so becomes 0.
            while (IsFloatingNear(frames, p, out fNeer))
            {
                iteration++;
                // Overlapping frames could keep the loop going indefinitely. After 20 steps the
                // first centred position is returned instead.
                if (iteration > 20)
                {
                    return pl;
                }
                topLeft = fNeer.Left + MziGui.Application.Options.XCascade;
                dH = fNeer.Top + MziGui.Application.Options.YCascade;
                if (topLeft > mesh.Width - width)
                {
                    topLeft = 0;
                }
                if (dH > mesh.Height - height)
                {
                    dH = 0;
                }
                p.X = topLeft;
                p.Y = dH;
            }

            return p;
        }

        public static void ShowFloatingArticle(MziMesh mesh, IMziControl control, bool showTabs, bool hidden = false)
        {
            ShowFloatingArticle(mesh, control, showTabs, Point.Empty, hidden);
        }

        public static void ShowFloatingArticle(MziMesh mesh, IMziControl control, bool showTabs, Point location, bool hidden)
        {
            if (mesh == null) return;
            if (hidden == false && mesh.IsFrameWindowsAllowed == false) return;

            MziFrameWin trwTool = new MziFrameWin();
            Control toolControl = control as Control;
            // The control is cast without a null check, so a non-Control argument throws here.
            Size ctrlSize = toolControl.Size;

            // The border sizes are measured on the new frame before resizing, so the frame client
            // area matches the control size.
            int x_border = trwTool.Width - trwTool.ClientRectangle.Width;
            int y_border = trwTool.Height - trwTool.ClientRectangle.Height;
            trwTool.Size = new System.Drawing.Size(toolControl.Size.Width + x_border, toolControl.Size.Height + y_border);
            // Always show AceRTDataTable and RTGridMaofOptionsControl in bigger window
            string typename = control.GetType().Name;
            if (typename == "AceRTDataTable")
            {
                trwTool.Size = new System.Drawing.Size(800, 400);
            }
            else if (typename == "RTGridMaofOptionsControl")
            {
                trwTool.Size = new System.Drawing.Size(1000, 400);
            }
            // Point.Empty means no location was given. A caller cannot pin a frame at exactly
            // (0,0); that value triggers the cascade placement.
            if (location != Point.Empty) trwTool.Location = location;
            else trwTool.Location = GetFloatingDefaultLocation(mesh, trwTool.Width, trwTool.Height);
            mesh.Controls.Add(trwTool);
            trwTool.MziSplitterPanel.InternalAddControl(control);
            MziArticle article = MziArticle.GetArticle(control as Control);
            if (article != null && showTabs == false)
            {
                article.ShowTabs = false;
            }

            // Adding the control can shrink or grow it because of padding or margin limits. The
            // frame is then corrected by the same difference so the control keeps its requested
            // size.
            if (!toolControl.Size.Equals(ctrlSize))
            {
                // pokud se velikost prvku po vlozeni zmenila, tj. z duvodu padding a margin 
                // je limitovana, musim se pokusit uspusobit i okno 
                trwTool.Size = new System.Drawing.Size(trwTool.Width + (ctrlSize.Width - toolControl.Width), trwTool.Height + (ctrlSize.Height - toolControl.Height));
            }
            trwTool.Visible = !hidden;

            if (trwTool.Visible) trwTool.BringToFront();

            // The new frame is added last, so the z-order of all floating frames is re-applied
            // after it is shown.
            mesh.AssureZOrder();
        }

        /// <summary>
        /// Loads xml document from given file. Returns null if file does not exist or there was an exception during loading.
        /// </summary>
        /// <param name="fullItemsFileName"></param>
        /// <returns></returns>
        public static XmlDocument ReadFromFile(string fullItemsFileName)
        {
            XmlDocument xmlDocDataControl = null;
            if (System.IO.File.Exists(fullItemsFileName))
            {
                Lanralin.Logger.WriteInfo("Trying to load file {0}", fullItemsFileName);
                try
                {
                    xmlDocDataControl = new XmlDocument();
                    // The resolver is cleared so external entities and DTDs in the file are not
                    // fetched.
                    xmlDocDataControl.XmlResolver = null;
                    xmlDocDataControl.Load(fullItemsFileName);
                }
                catch (Exception e)
                {
                    Lanralin.Logger.WriteInfo("Failed to load file {0}. {1}", fullItemsFileName, e.Message);
                    xmlDocDataControl = null;
                }
            }
            else
            {
                Lanralin.Logger.WriteInfo("File {0} does not exist.", fullItemsFileName);
            }
            // Null means the file is missing or failed to load. The failure is only logged.
            return xmlDocDataControl;
        }

        /// <summary>
        /// Prý se nedělá při viditelnosti,
        /// tak se zařadí Timer, takže to chvilku počká
        /// a pak se to udělá.
        /// </summary>
        /// <param name="c"></param>
        public static void SetToolStripVisible(IMziControl c)
        {
            // The change is delayed to a later message-loop tick with a one-shot timer. The timer
            // stops and disposes itself on the first tick, so the setting runs once.
            Timer t = new Timer();
            t.Interval = 1;
            t.Tick += (sender, e) =>
            {
                t.Stop();
                t.Dispose();
                MziControlView view = MziControlView.GetMziControlView(c);
                MziControlPanel panel = MziControlPanel.GetMziControlPanel(c as Control);
                // A view takes precedence. The panel is used only when no view is found.
                if (view != null)
                {
                    view.ToolsVisible = true;
                }
                else if (panel != null)
                {
                    panel.ToolsVisible = true;
                }
            };
            t.Start();
        }

        /// <summary> 
        /// Create the aceControl in currently active/hovered registered window it tries to place floating window
        /// at half of screen.
        /// </summary>
        /// <param name="aceControlType"></param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloating(Type aceControlType)
        {
            return OpenFloating(aceControlType, 0.5, 0.5);
        }

        /// <summary> 
        /// Create the aceControl in currently active/hovered registered window int context of
        /// MziMesh which contains the control. 
        /// ixnelix control form will have half of the size of the window or screen.
        /// </summary>
        /// <param name="fullTypeName"></param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloating(string fullTypeName)
        {
            return OpenFloating(fullTypeName, 0.5, 0.5);
        }

        /// <summary> 
        /// Create the aceControl in currently active/hovered registered window it tries to place floating window
        /// at half of screen.
        /// </summary>
        /// <param name="aceControlType"></param>
        /// <param name="xMult">between 0 and 1, should be less then 0.5, if set to 1 it will tries to place floating window to half of the screen</param>
        /// <param name="yMult">between 0 and 1, should be less then 0.5, if set to 1 it will tries to place floating window to half of the screen</param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloating(Type aceControlType, double xMult, double yMult)
        {
            Size size = CalcNewControlSize(xMult, yMult);
            return OpenFloating(aceControlType, size, false);
        }

        /// <summary> 
        /// Create the aceControl in currently active/hovered registered window int context of
        /// MziMesh which contains the control. 
        /// ixnelix control form will have size resp. to xMult and yMult.
        /// </summary>
        /// <param name="fullTypeName"></param>
        /// <param name="xMult">between 0 and 1, should be less then 0.5, if set to 1 it will tries to place floating window to half of the screen</param>
        /// <param name="yMult">between 0 and 1, should be less then 0.5, if set to 1 it will tries to place floating window to half of the screen</param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloating(string fullTypeName, double xMult, double yMult)
        {
            Size size = CalcNewControlSize(xMult, yMult);
            return OpenFloating(fullTypeName, size);
        }

        private static System.Drawing.Size CalcNewControlSize(double xMult, double yMult)
        {
            xMult = Math.Abs(xMult);
            yMult = Math.Abs(yMult);
            // The absolute value is used and out-of-range values fall back to half. For example,
            // -0.3 becomes 0.3, while 0, 1 and 1.5 all become 0.5.
            if (xMult >= 1 || xMult == 0) xMult = 0.5;
            if (yMult >= 1 || yMult == 0) yMult = 0.5;

            // The size base is the active notebook when one has focus, otherwise the working area
            // of the current screen. For example, a 1600x900 window with the defaults gives
            // 800x450.
            System.Drawing.Size screenSize;
            MziNotebook window = Form.ActiveForm as MziNotebook;
            if (window != null)
            {
                screenSize = window.Size;
            }
            else
            {
                screenSize = MziGui.GetCurrentScreenWorkingArea();
            }
            int w = (int)(screenSize.Width * xMult);
            int h = (int)(screenSize.Height * yMult);
            return new System.Drawing.Size(w, h);
        }

        /// <summary> 
        /// Create the aceControl in currently active/hovered registered window int context of
        /// MziMesh which contains the control. 
        /// ixnelix control form will have aceControlSize.
        /// </summary>
        /// <param name="fullTypeName"></param>
        /// <param name="aceControlSize"></param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloating(string fullTypeName, System.Drawing.Size aceControlSize)
        {
            // An unknown type name gives a null description, which throws here before any window
            // is opened.
            return OpenFloatingControl(MziGui.Application.AceControlsManager.GetMziControlDescription(fullTypeName).CreateControl(), aceControlSize, false);
        }

        /// <summary>
        /// Create the aceControl in currently active/hovered registered window int context of
        /// MziMesh which contains the control. 
        /// ixnelix control form will have aceControlSize.
        /// </summary>
        /// <param name="aceControlType"></param>
        /// <param name="aceControlSize"></param>
        /// <param name="hidden"></param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloating(Type aceControlType, System.Drawing.Size aceControlSize, bool hidden = false)
        {
            return OpenFloatingControl(MziGui.Application.AceControlsManager.GetMziControlDescription(aceControlType).CreateControl(), aceControlSize, hidden);
        }

        /// <summary>
        /// Openning of AceControl was on click of navigator commands menu
        /// </summary>
        /// <param name="aceControl"></param>
        /// <param name="aceControlSize"></param>
        /// <param name="hidden">means if form is created initially hidden</param>
        /// <returns>that exact MziControl - same as given in the parameters</returns>
        public static IMziControl OpenFloatingControl(IMziControl aceControl, System.Drawing.Size aceControlSize, bool hidden = false)
        {
            Rectangle bounds = new Rectangle(Point.Empty, aceControlSize);
            return OpenFloatingControl(aceControl, bounds, true, hidden);
        }

        /// <summary>
        /// Openning of AceControl was on click of navigator commands menu
        /// </summary>
        /// <param name="aceControl"></param>
        /// <param name="bounds"></param>
        /// <returns></returns>
        public static IMziControl OpenFloatingControl(IMziControl aceControl, Rectangle bounds)
        {
            return OpenFloatingControl(aceControl, bounds, true);
        }

        /// <summary>
        /// Projde všechna viditelná okna a vrátí ovládací prvky typu typename z jejich vybraných záložek.
        /// </summary>
        /// <param name="typename">Pokud je prázdné vrátí všechny</param>
        public static List<IMziControl> GetVisibleControls(string typename)
        {
            List<IMziControl> retButtons = new List<IMziControl>();
            if (MziGui.Application.ZoneCollection == null || MziGui.Application.ZoneCollection.Count == 0) return retButtons;
            MziZone zone = MziGui.Application.ZoneCollection.SelectedZone;
            if (zone == null ) return retButtons;

            // najprv najdem okno pre aktuálny screen kde je myš teraz
            int currentScreen = Window.GetScreenId(System.Windows.Forms.Cursor.Position);
            // najprv vyberie okna z monitora kde klikol, potom okná z ostatných monitorov
            MziNotebookCollection wins = MziNotebookCollection.GetWindows(currentScreen, zone);
            List<MziNotebook> arr = new List<MziNotebook>();
            foreach (MziNotebook win in wins)
            {
                if (!win.Visible || win.WindowState == FormWindowState.Minimized) continue;
                arr.Add(win);
            }
            int screen = 0;
            foreach (Screen s in Screen.AllScreens)
            {
                if (screen != currentScreen)
                {
                    wins = MziNotebookCollection.GetWindows(screen, zone);
                    foreach (MziNotebook win in wins)
                    {
                        if (!win.Visible || win.WindowState == FormWindowState.Minimized) continue;
                        arr.Add(win);
                    }
                }
                screen++;
            }

            // z každého okna vezme vybranou záložku a přidá její komponenty odpovídající typu
            foreach (MziNotebook win in arr)
            {
                if (win.PageViewCollection == null || win.PageViewCollection.Count == 0) continue;
                MziPageView page = win.PageViewCollection.SelectedPageView;
                if (page == null) continue;
                MziMesh mesh = page.MziMesh;
                if (mesh == null) continue;
                foreach (IMziControl controlButton in mesh.GetMziControls())
                {
                    // A null or empty typename matches every control. Otherwise the short type
                    // name must match exactly.
                    if (controlButton.GetType().Name != typename && !string.IsNullOrEmpty(typename)) continue; // mame button neodpovidajici typu
                    retButtons.Add(controlButton);
                }                
            }
            return retButtons;
        }

        /// <summary>
        /// Openning of AceControl was on click of navigator commands menu
        /// </summary>
        /// <param name="aceControl"></param>
        /// <param name="bounds"></param>
        /// <param name="showTabs">Opening of AceControl was from action menu</param>
        /// <param name="hidden">means if form is created initially hidden</param>
        /// <returns>that exact MziControl - same as given in the parameters</returns>
        public static IMziControl OpenFloatingControl(IMziControl aceControl, Rectangle bounds, bool showTabs, bool hidden = false)
        {
            Control c = aceControl as Control;
            if (aceControl == null || c == null) return null;

            MziMesh mesh = MziMesh.GetMesh(c); 
            if (mesh == null)
            {
                // there is no MziFlag set to Control, it was probably opened from some menu
                // so lets take context of the mesh is under mouse now
                mesh = GetMeshAtPoint(System.Windows.Forms.Cursor.Position);
            }
            if (mesh == null) return null;

            // An empty size keeps the control's current size. A location of Point.Empty lets
            // ShowFloatingArticle choose a cascade spot.
            if (bounds.Size != Size.Empty) c.Size = bounds.Size;

            // Hidden frames are still allowed when frame windows are disabled, because
            // ShowFloatingArticle applies the same rule.
            if (hidden == false && mesh.IsFrameWindowsAllowed == false) return null;

            MziNotebook win = MziNotebook.GetWindow(mesh);
            if (win != null)
            {
                MziNotebookView winView = MziNotebookView.GetMziNotebookView(win);
                // A minimized owner window is restored first, otherwise the new floating frame
                // would open inside a window that cannot be seen.
                if (winView != null && winView.WindowState == FormWindowState.Minimized) winView.Restore();
            }

            ShowFloatingArticle(mesh, aceControl, showTabs, bounds.Location, hidden);

            return aceControl;
        }

        public static MziMesh GetMeshAtPoint(Point pt)
        {
            MziNotebook win = GetNotebook(pt);
            // This lookup goes from the window under the point, to an unminimized window on that
            // screen, to any window with pages including minimized ones.
            if (win == null)
            {
                win = GetWindowFromScreen(Window.GetScreenId(pt), false);
            }
            if (win == null)
            {
                win = GetWindowFromScreen(Window.GetScreenId(pt), true);
            }
            if (win == null) return null;
            MziPageView page = win.PageViewCollection.SelectedPageView;
            if (page == null) return null;
            return page.MziMesh;
        }
	
		/// <summary>
		/// Openning of AceControl was on click of navigator commands menu
		/// </summary>
		/// <param name="aceControl"></param>
		/// <param name="placeHolder"></param>
		/// <param name="posrect"></param>
		/// <returns>that exact MziControl - same as given in the parameters</returns>
		public static IMziControl OpenJumpout(IMziControl aceControl, JumpoutPlaceHolderControl placeHolder, Rectangle posrect)
		{
			Control c = aceControl as Control;
			if (aceControl == null || c == null) return null;

			JumpoutArticle aceInfo = new JumpoutArticle(placeHolder, aceControl);

			if (posrect.IsEmpty)
			{
				// location and size was not defined 
				int screen = Window.GetScreenId(Control.MousePosition);
				// Screen ids from GetScreenId are used directly as indexes into Screen.AllScreens.
				Rectangle workingArea = Screen.AllScreens[screen].WorkingArea;

				// calculates the size
				double percent_width = c.Width * 100.0 / workingArea.Width;
				double percent_height = c.Height * 100.0 / workingArea.Height;
				int width = aceInfo.Width;
				// A control smaller than half the working area in a dimension gets half of it in
				// that dimension. Otherwise the JumpoutArticle default size is kept.
				if (percent_width < 50)
				{
					width = workingArea.Width / 2;
				}
				int height = aceInfo.Height;
				if (percent_height < 50)
				{
					height = workingArea.Height / 2;
				}
				Size info = new Size(width, height);
				c.Size = info;
				// The control gets the inner size, and the window is enlarged by fixed border and
				// title bar amounts. Then it is centred and clamped to the working-area origin.
				info.Width += 4;// + window border
				info.Height += 24; // + titlebar

				// calculates location
				int iLeft = workingArea.Left + ((workingArea.Width - info.Width) / 2);
				int iTop = workingArea.Top + ((workingArea.Height - info.Height) / 2);
				if (iLeft < workingArea.Left) iLeft = workingArea.Left;
				if (iTop < workingArea.Top) iTop = workingArea.Top;
				aceInfo.Location = new System.Drawing.Point(iLeft, iTop);
				aceInfo.Size = info;
			}
			else
			{
				aceInfo.Location = posrect.Location;
				aceInfo.Size = posrect.Size;
			}
			
			aceInfo.Show();

			return aceControl;
		}

        /// <summary>
        /// Openning of AceControl from template file with floating article at center of the screen (aceControlSize by giving aceControlSize.Empty)
        /// </summary>
        /// <param name="templateFile"></param>
        /// <param name="aceControlSize"></param>
        /// <returns>new instance of mzioncontrol or null</returns>
        public static IMziControl OpenFloatingFromTemplate(string templateFile, System.Drawing.Size aceControlSize)
        {
            // check the file exist
            if (System.IO.File.Exists(templateFile) == false) return null;
            IMziControl aceControl;
            MziObjectTemplate aceTemplate = new MziObjectTemplate();

            try
            {
                // load the template
                XmlFileLoader.Load(templateFile, aceTemplate);
                // create the new control from template
                aceControl = aceTemplate.CreateInstance(null) as IMziControl;
            }
            catch (Exception)
            {
                return null;
            }
            if (aceControl == null) return null;

            return OpenFloatingControl(aceControl, aceControlSize);
        }

        /// <summary>
        /// Openning of AceControl from clipboard.
        /// </summary>
        /// <param name="aceSplitterPanel"></param>
        public static void PasteControl(MziSplitterPanel aceSplitterPanel)
        {
            // The clipboard text is cast to string and trimmed with no null check, so CanPaste
            // must be called first. An empty clipboard reaches TrimStart as null.
            string xml = (string)System.Windows.Forms.Clipboard.GetData(System.Windows.Forms.DataFormats.Text);

            // TrimStart removes any leading run of the characters in "CopyControl", not the exact
            // word, so it also strips leading 'C', 'o', 'p' and so on. It stops at the first
            // character outside that set, such as '<' of the XML.
            xml = xml.TrimStart("CopyControl".ToCharArray());

            MziObjectTemplate aceTemplate = new MziObjectTemplate();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml);
            }
            catch (Exception e)
            {
                Lanralin.Logger.WriteLine(e.ToString());
                return;
            }
            XmlElement documentElement = doc.DocumentElement;

            // Only LoadXml is guarded. Errors from LoadFromElement or CreateInstance are not
            // caught here and reach the caller.
            aceTemplate.LoadFromElement(documentElement);

            IMziObject aceControl = aceTemplate.CreateInstance(null);

            MziMesh aceMesh = MziMesh.GetMesh(aceSplitterPanel);
            // If the mesh holds no control in any splitter panel, the pasted control opens as a
            // floating window instead of being added to this panel.
            if (aceMesh != null && aceMesh.AnyControlInSplitterPanel == false)
            {
                OpenFloatingControl((IMziControl)aceControl, Rectangle.Empty);
                return;
            }
            aceSplitterPanel.AddControl((IMziControl)aceControl);
            // The article must exist after AddControl. A null result from GetArticle would throw
            // at this call.
            MziArticle.GetArticle(aceControl as Control).SetActiveStatus(true);
        }

        /// <summary>
        /// Check if there is a CommandCopyControl in the clipboard.
        /// </summary>
        /// <returns></returns>
        public static bool CanPaste()
        {
            string xml = (string)System.Windows.Forms.Clipboard.GetData(System.Windows.Forms.DataFormats.Text);
            if (string.IsNullOrEmpty(xml)) return false;
            // This cheap text check rejects most non-XML clipboard text before LoadXml, so the
            // usual case throws no exception.
            if (xml.Contains("<") == false || xml.Contains(typeof(MziObjectTemplate).FullName) == false) return false;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml);
            }
            catch
            {
                return false;
            }
            XmlElement documentElement = doc.DocumentElement;
            if (documentElement != null)
            {
                // Pasteable text must have a root element named exactly after the full name of
                // MziObjectTemplate. Any other well-formed XML is refused.
                return documentElement.Name == typeof(MziObjectTemplate).FullName;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Openning of AceControl on click of AceSplitterPanel context menu
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="desc"></param>
        /// <param name="data"></param>
        public static void AddNewControl(MziSplitterPanel panel, MziControlDescription desc, System.Windows.Forms.IDataObject data)
        {
            if (panel == null || desc == null) return;
            // With drop data, the command runs in the context of the panel and that data.
            // Otherwise it runs with no data.
            NewControlCommand ncc = new NewControlCommand(panel, desc);
            if (data != null)
            {
                ncc.Execute(panel, data);
            }
            else
            {
                ncc.Execute();
            }
        }

        /// <summary>
        /// Calls the GetObjectToStyle method of the given object if it has one,
        /// otherwise returns the object itself. Returns null for null input.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static object GetObjectToStyle(object c)
        {
            if (c == null) return null;
            // Non-public instance methods are included. The method is invoked with no arguments,
            // so an overload that needs parameters fails at Invoke.
            System.Reflection.MethodInfo mi = c.GetType().GetMethod("GetObjectToStyle", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (mi == null) return c;
            return mi.Invoke(c, null);
        }
	}
}
