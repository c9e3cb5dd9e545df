/*
 * Shows one referenced object in two property grids, a standard view and an advanced view, each on
 * its own tab. Setting ReferencedObject pushes the object only into the grid on the selected tab.
 * The tab-change handler fills the other grid when its tab is chosen, so both grids stay in sync
 * lazily. Colors and fonts come from skin styles keyed by the class name plus a suffix, and they
 * are reapplied on every skin change. Show centers the window on the screen under a point, and
 * double-clicking the caption toggles between filling that screen's working area and the saved
 * bounds.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Solvelin.Ace.Util;
using Infragistics.Win.UltraWinTabControl;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// סייר אובייקטים - מאפשר צפייה ועריכה של האובייקטים השונים
	/// </summary>
	[System.ComponentModel.DisplayName("סייר אובייקטים")]
	[AceObjectImage("Solvelin.Ace.UI.Resources.viewObjects.png;Mzi")]
	public class ObjectBrowser : Form
	{
		public ObjectBrowser()
		{
			// This must run first, because every handler below attaches to controls that
			// InitializeComponent creates.
			InitializeComponent();

			// Seeding the saved bounds gives the caption double-click toggle a rectangle to
			// restore even before MaximizeInScreen has run.
			m_PreviousBounds = Bounds;
			KeyDown += new KeyEventHandler(HandleObjectBrowserKeyDown);
			// Both the form and the tab control get the Escape handler, so Escape is caught
			// whichever of them receives the key.
			m_TabControl.KeyDown += new KeyEventHandler(HandleObjectBrowserKeyDown);

			m_TabControl.SelectedIndexChanged += new EventHandler(m_TabControl_SelectedIndexChanged);

			// This menu is attached only to the standard grid, and its single item resets the
			// selected property of the grid on the current tab.
			m_PropertyGridContextMenu = new ContextMenuStrip();
			var reset = new ToolStripMenuItem("ברירת מחדל");
			m_PropertyGridContextMenu.Items.Add(reset);
			reset.Click += new EventHandler(reset_Click);
			m_PropertyGridStandard.ContextMenuStrip = m_PropertyGridContextMenu;

			// The current skin is applied once before subscribing, so the form is styled without
			// waiting for the first skin change.
			HandleCurrentSkinChanged(this, EventArgs.Empty);
			MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);
		}

		private DrawStyle GetDrawStyle(string stylename)
		{
			// The greedy pattern strips everything up to the last dot. The style key is then the
			// class name plus the suffix, for example "ObjectBrowser" + "/SPGSelected" gives
			// "ObjectBrowser/SPGSelected".
			string objBrowserKey = Regex.Replace(this.GetType().Name, @".*\.", "");
			return MziGui.Application.GetDrawStyle(objBrowserKey + stylename);
		}

		/// <summary>
		/// אנחנו מקבלים סטייל אחד של "/", ואז אנחנו חייבים לתרגם אותו לסטיילים שונים של כל הקטגוריות של ה-SPGrid.
		/// </summary>
		private void HandleCurrentSkinChanged(object sender, EventArgs e)
		{
			// "/" is the base style for the whole form, and PaintSPG fetches it again for each
			// grid.
			DrawStyle drawStyle = GetDrawStyle("/");

			BackColor = drawStyle.BackColor;
			ForeColor = drawStyle.ForeColor;
			Font = drawStyle.Font;

			m_PageStandard.BackColor = drawStyle.BackColor;
			m_PageAdvanced.BackColor = drawStyle.BackColor;

			PaintSPG(m_PropertyGridStandard);
			PaintSPG(m_PropertyGridAdvanced);
		}

		/// <summary>
		/// Maps each skin sub-style onto the matching grid color property; category colors and link
		/// colors are set only when the grid uses AceDrawManager.
		/// </summary>
		private void PaintSPG(AceSPG grid)
		{
			DrawStyle drawStyle = GetDrawStyle("/");
			grid.GridBackColor = drawStyle.BackColor;
			grid.BackColor = drawStyle.BackColor;
			grid.GridForeColor = drawStyle.ForeColor;
			grid.ForeColor = drawStyle.ForeColor;
			// The font is assigned only when the style has one and it differs from the grid's
			// font. If the assignment throws, the grid keeps its current font.
			if ((drawStyle.Font != null) && (!grid.Font.Equals(drawStyle.Font)))
			{
				try
				{
					grid.Font = drawStyle.Font;
				}
				catch { }
			}

			//אזור הקומנטים
			DrawStyle commentsDrawStyle = GetDrawStyle("/SPGComments");
			grid.CommentsBackColor = commentsDrawStyle.BackColor;
			grid.CommentsForeColor = commentsDrawStyle.ForeColor;
			//הגבול בין השורות
			DrawStyle gridColorDrawStyle = GetDrawStyle("/SPGGridColor");
			grid.GridColor = gridColorDrawStyle.ForeColor;

			//שדות לקריאה בלבד
			DrawStyle drsReadOnly = GetDrawStyle("/SPGReadOnly");
			grid.ReadOnlyForeColor = drsReadOnly.ForeColor;

			//מחרוזת שמסומנת אבל שהפוקוס איננו עליה
			DrawStyle selectedNotFocusedDrawStyle = GetDrawStyle("/SPGSelectedNotFocused");
			grid.SelectedNotFocusedBackColor = selectedNotFocusedDrawStyle.BackColor;
			//מחרוזת שמסומנת
			DrawStyle selectedDrawStyle = GetDrawStyle("/SPGSelected");
			grid.SelectedBackColor = selectedDrawStyle.BackColor;
			grid.HighlightedTextColor = selectedDrawStyle.ForeColor;

			//שדות מנוטרלים
			DrawStyle disabledDrawStyle = GetDrawStyle("/SPGDisabled");
			grid.DisabledForeColor = disabledDrawStyle.ForeColor;

			//אם יש שליטה מלאה על הקטגוריות ותת הקטגוריות
			if (grid.DrawManager is AceDrawManager)
			{
				// Grids with any other draw manager keep that manager's own category and link
				// colors.
				AceDrawManager amanager = grid.DrawManager as AceDrawManager;

				//את הרקע של הקטגוריה
				DrawStyle categoryStyle = GetDrawStyle("/SPGCategory");
				amanager.SetCategoryBackgroundColors(categoryStyle.BackColor, categoryStyle.ForeColor);
				//ואת הרקע של תת הקטגוריה
				DrawStyle scategoryStyle = GetDrawStyle("/SPGSubCategory");
				amanager.SetSubCategoryBackgroundColors(scategoryStyle.BackColor, categoryStyle.ForeColor);
				//עם פונט בולט
				amanager.UseBoldFontForCategories = true;

				//בניית לינק בהתאם לסטייל
				DrawStyle linkDrawStyle = GetDrawStyle("/SPGHyperLink");
				amanager.LinkColor = linkDrawStyle.ForeColor;
			}
		}

		private void reset_Click(Object sender, EventArgs e)
		{
			if (m_TabControl.SelectedTab == m_PageStandard)
			{
				m_PropertyGridStandard.ResetToDefaultValue();
			}
			else
			{
				m_PropertyGridAdvanced.ResetToDefaultValue();
			}
		}

		/// <summary>
		/// Display this object browser window centered on the screen containing the specified point
		/// </summary>
		public void Show(Point mousePoint)
		{
			// If the window is already visible on the target screen, it is only raised and not
			// moved. Screen membership is judged by the window's top-left corner.
			int screenid = Window.GetScreenId(mousePoint);

			if (Visible && Window.GetScreenId(Location) == screenid)
			{
				BringToFront();
				TopMost = true;
				return;
			}


			Rectangle rectWorkingArea = Screen.AllScreens[screenid].WorkingArea;

			// For example, with a working area at Left 0 and Width 1920 and a form Width of 370, X
			// = 0 + 960 - 185 = 775.
			Point newLocation = new Point(rectWorkingArea.Left + rectWorkingArea.Width / 2 - this.Width / 2, rectWorkingArea.Top + rectWorkingArea.Height / 2 - this.Height / 2);

			if (newLocation.X < rectWorkingArea.Left)
			{
				newLocation.X = rectWorkingArea.Left;
			}
			if (newLocation.Y < rectWorkingArea.Top)
			{
				newLocation.Y = rectWorkingArea.Top;
			}
			// The right and bottom clamps run after the left and top ones. A form wider than the
			// area therefore ends flush with the right edge: Width 2000 in a 1920 area gives X =
			// -80.
			if (newLocation.X + this.Width > rectWorkingArea.Right)
			{
				newLocation.X = rectWorkingArea.Right - this.Width;
			}
			if (newLocation.Y + this.Height > rectWorkingArea.Bottom)
			{
				newLocation.Y = rectWorkingArea.Bottom - this.Height;
			}

			Visible = false; // hide before we change everything
			Location = newLocation;
			// This calls the parameterless Form.Show, not this overload.
			base.Show();
			BringToFront();
			TopMost = true;
		}

		/// <summary>
		/// True while the form fills a screen's working area; WndProc reads it to decide between
		/// restoring and maximizing.
		/// </summary>
		private bool m_MaximizedInScreen = false;
		private Rectangle m_PreviousBounds;

		/// <summary>
		/// Saves the current bounds and then sets them to the working area of the window's screen.
		/// WindowState is left unchanged, so restoring only needs the saved bounds.
		/// </summary>
		public void MaximizeInScreen()
		{
			int screenid = Window.GetScreenId(this);
			Rectangle rectWorkingArea = Screen.AllScreens[screenid].WorkingArea;

			m_MaximizedInScreen = true;
			m_PreviousBounds = Bounds;
			Bounds = rectWorkingArea;

			BringToFront();
		}

		/// <summary>
		/// Returns null for a null command, a separator for separator commands, and otherwise a
		/// menu item wrapping the command.
		/// </summary>
		public static ToolStripItem ToolStripItemFromCommand(ICommand command)
		{
			if (command == null)
			{
				return null;
			}

			if (AceSeparatorCommand.IsSeparator(command))
			{
				return new ToolStripSeparator();
			}
			else
			{
				return new CommandToolStripMenuItem(command);
			}
		}

		/// <summary>
		/// Brings the control into view before flashing it. The steps are: select its view in an
		/// article, restore its notebook, select its page, select the notebook's first zone, and
		/// show its drawn panel.
		/// </summary>
		public void FlashControl(Control c)
		{
			IMziControl mc = c as IMziControl;

			// select the article (if the control is an article)
			MziArticle article =  MziArticle.GetArticle(c);
			if(article != null && article.CurrentControlView.MziControl != mc)
			{
				MziControlView mcv = MziControlView.GetMziControlView(mc);
				int i = article.ControlViewCollection.IndexOf(mcv);
				article.ControlViewCollection.SelectedIndex = i;
			}

			// restore the notebook
			MziNotebook nb =  MziNotebook.GetWindow(c);
			if(nb != null)
			{
				MziNotebookView nbv = MziNotebookView.GetMziNotebookView(nb);
				if(nbv != null)
				{
					nbv.Restore();
				}
			}

			// Zones are read only when a notebook was found; otherwise the zone step below is
			// skipped.
			ReadOnlyCollection<MziZone> zc = nb != null ? nb.Zones : null;

			// select the appropriate page (if it is in a tab control)
			MziPage page = MziPage.GetPage(c);
			if(page != null && nb != null)
			{
				MziPageView tabPageView = nb.PageViewCollection.GetAcePageView(page);
				if(tabPageView != null)
				{
					nb.PageViewCollection.SelectedPageView = tabPageView;
				}
			}


			// activate the appropriate zone
			if(zc != null && zc.Count > 0)
			{
				// Only the notebook's first zone is selected.
				MziGui.Application.ZoneCollection.SelectedZone = zc[0];
			}

			// Maybe it is a DrawnPanel? Maybe it's a child in a drawn control?
			DrawnPanel panel = DrawnPanel.GetDrawnPanel(c);
			if(panel == null)
			{
				panel = c as DrawnPanel;
			}

			// is it in a collapsed panel?
			if(panel != null)
			{
				panel.Show(true);		
			}

			// lastly, flash it
			ControlFlasher.Flash(c);
		}

		internal void RefreshPropertyGrid()
		{
			// Does nothing while hidden; when visible, both grids are refreshed, including the one
			// on the hidden tab.
			if (!Visible)
				return;
			m_PropertyGridStandard.Refresh();
			m_PropertyGridAdvanced.Refresh();
		}

		#region Navigation

		/// <summary>
		/// Navigate to the specified object.
		/// The standard tab is always selected.
		/// </summary>
		/// <param name="aceObject">Object to navigate to.</param>
		public void Navigate(object aceObject)
		{
			// Advanced / Standard will always revert to Standard
			m_TabControl.SelectedIndex = 0;

			// ignore history when the OB isnt already open
			if (!Visible)
			{
				// Clears the back/forward history of both grids, so a freshly opened browser
				// starts with no history.
				ClearHistory();
			}

			// Because tab 0 was selected just before, the setter pushes the object into the
			// standard grid.
			ReferencedObject = aceObject;
		}

		public void NavigateAndShow(object aceObject, PropertyInfo pi, Point p)
		{
			Navigate(aceObject);
			Show(p);
			// Assigned directly because the ReferencedObject setter returns early for an unchanged
			// object, and the property can be selected only once the grid shows it.
			m_PropertyGridStandard.SelectedObject = aceObject;
			m_PropertyGridStandard.SelectAndFocusProperty(pi);
		}

		/// <summary>
		/// Searches depth-first and matches by property name only, returning the first match in
		/// pre-order, or null when there is none.
		/// </summary>
		private GridItem FindGridItem(GridItem root, PropertyInfo pi)
		{
			// if this item is a property with the requested name, return it
			if ((root.GridItemType == GridItemType.Property) && (root.PropertyDescriptor.Name == pi.Name))
			{
				return root;
			}
			// if this item has no children, then stop looking
			if (root.GridItems == null || root.GridItems.Count == 0)
			{
				return null;
			}
			// otherwise...
			GridItem result = null;

			foreach (GridItem childitem in root.GridItems)
			{
				result = FindGridItem(childitem, pi);

				if (result != null)
				{
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Return the 'root' grid item (grid item of type Root) for a specified grid item.
		/// this method find the root recursively, via the parent grid item chain.
		/// </summary>
		/// <param name="gridItem">Grid item to start with.</param>
		/// <returns>The 'root' grid item.</returns>
		private GridItem GetRootGridItem(GridItem gridItem)
		{
			if (gridItem.GridItemType == GridItemType.Root)
			{
				return gridItem;
			}
			else
			{
				return GetRootGridItem(gridItem.Parent);
			}
		}

		#endregion

		/// <summary>
		/// Hide keeps the instance, so later Show calls reuse the same window and its state.
		/// </summary>
		private void HandleObjectBrowserKeyDown(Object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				Hide();
			}
		}

		private void m_TabControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			// maintain selected object on both property grids
			if (m_TabControl.SelectedTab == m_PageStandard)
			{
				m_PropertyGridStandard.SelectedObject = m_ReferencedObject;
			}
			else
			{
				m_PropertyGridAdvanced.SelectedObject = m_ReferencedObject;
			}
		}

		/// <summary>
		/// Only attributes declared directly on the type count (inherit is false), and the first
		/// one wins. Returns null when there is none.
		/// </summary>
		private static Type GetAcePropertyPageType(object obj)
		{
			object[] attributes = obj.GetType().GetCustomAttributes(typeof(AcePropertyPageAttribute), false);

			if (attributes.GetLength(0) == 0)
			{
				return null;
			}
			else
			{
				return ((AcePropertyPageAttribute)attributes[0]).AcePropertyPageType;
			}
		}

		private object m_ReferencedObject;

		/// <summary>
		/// Get/Set referenced object for this object browser.
		/// </summary>
		public object ReferencedObject
		{
			get
			{
				return m_ReferencedObject;
			}

			set
			{
				// This is a reference comparison on object, so assigning the same instance again
				// leaves the grids and the title untouched.
				if (value == m_ReferencedObject)
				{
					return;
				}

				m_ReferencedObject = value;

				// maintain selected object on both property grids
				if (m_TabControl.SelectedTab == m_PageStandard)
				{
					// Only the grid on the selected tab is updated here; the other grid catches up
					// in m_TabControl_SelectedIndexChanged.
					m_PropertyGridStandard.SelectedObject = value;
				}
				else
				{
					m_PropertyGridAdvanced.SelectedObject = value;
				}

				if (value == null)
				{
					Text = "מאפיינים";
				}
				else
				{
					// This is an exact type match: subclasses of MziApplicationOptions still get
					// the prefixed title.
					if (value.GetType() == typeof(MziApplicationOptions))
						Text = GetDisplayName(value);
					else
						Text = "מאפיינים - " + GetDisplayName(value);
				}
			}
		}

		/// <summary>
		/// Tries the sources in order: the control description name, then Caption, then a
		/// DisplayName attribute, then the full type name. Null gives a fixed placeholder.
		/// </summary>
		private static string GetDisplayName(object o)
		{
			if (o == null)
			{
				return "[ריק]";
			}

			// need to return the control name rather than the class name
			IMziControl control = o as IMziControl;

			if (control != null)
			{
				return AceControlsManager.Instance.GetMziControlDescription(control).Name;
			}

			// other objects return their caption
			IMziObject obj = o as IMziObject;

			if (obj != null)
			{
				return obj.Caption;
			}

			Type t = o.GetType();

			System.ComponentModel.DisplayNameAttribute dna = Util.Reflection.GetAttribute(
				typeof(System.ComponentModel.DisplayNameAttribute), t) as System.ComponentModel.DisplayNameAttribute;

			if (dna == null)
			{

				return t.FullName;
			}
			else
			{
				return dna.DisplayName;
			}

		}

		#region back/forward

		internal void ClearHistory()
		{
			m_PropertyGridStandard.ClearHistory();
			m_PropertyGridAdvanced.ClearHistory();
		}

		#endregion

		public override string ToString()
		{
			return "סייר אובייקטים";
		}

		#region Window procedure override

		protected override void WndProc(ref Message m)
		{
			// caption was double-clicked
			if (m.Msg == 0x0A3)
			{
				// Toggles between the saved bounds and the working area; base.WndProc still runs
				// afterwards for this message.
				if (m_MaximizedInScreen)
				{
					Bounds = m_PreviousBounds;
					m_MaximizedInScreen = false;
				}
				else
				{
					MaximizeInScreen();
				}
			}
			base.WndProc(ref m);
		}


		#endregion

		#region Windows Forms interface

		#region Dispose

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && ( components != null ))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		private System.ComponentModel.IContainer components;

		#region InitializeComponent

		/// <summary>
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_TabControl = new System.Windows.Forms.TabControl();
			this.m_PageStandard = new System.Windows.Forms.TabPage();
			this.m_PageAdvanced = new System.Windows.Forms.TabPage();
			this.m_PropertyGridStandard = new Solvelin.Ace.UI.AceSPG();
			this.m_PropertyGridAdvanced = new Solvelin.Ace.UI.AceSPG();
			this.m_TabControl.SuspendLayout();
			this.m_PageStandard.SuspendLayout();
			this.m_PageAdvanced.SuspendLayout();
			((System.ComponentModel.ISupportInitialize) (this.m_PropertyGridStandard)).BeginInit();
			((System.ComponentModel.ISupportInitialize) (this.m_PropertyGridAdvanced)).BeginInit();
			this.SuspendLayout();
			// 
			// m_TabControl
			// 
			this.m_TabControl.Controls.Add(this.m_PageStandard);
			this.m_TabControl.Controls.Add(this.m_PageAdvanced);
			this.m_TabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_TabControl.Location = new System.Drawing.Point(0, 0);
			this.m_TabControl.Name = "m_TabControl";
			this.m_TabControl.RightToLeftLayout = true;
			this.m_TabControl.SelectedIndex = 0;
			this.m_TabControl.Size = new System.Drawing.Size(370, 430);
			this.m_TabControl.TabIndex = 0;
			// 
			// m_PageStandard
			// 
			this.m_PageStandard.BackColor = System.Drawing.Color.Linen;
			this.m_PageStandard.Controls.Add(this.m_PropertyGridStandard);
			this.m_PageStandard.Location = new System.Drawing.Point(4, 22);
			this.m_PageStandard.Name = "m_PageStandard";
			this.m_PageStandard.Padding = new System.Windows.Forms.Padding(3);
			this.m_PageStandard.Size = new System.Drawing.Size(352, 394);
			this.m_PageStandard.TabIndex = 0;
			this.m_PageStandard.Text = "רגיל";
			this.m_PageStandard.UseVisualStyleBackColor = true;
			// 
			// m_PageAdvanced
			// 
			this.m_PageAdvanced.BackColor = System.Drawing.Color.Linen;
			this.m_PageAdvanced.Controls.Add(this.m_PropertyGridAdvanced);
			this.m_PageAdvanced.Location = new System.Drawing.Point(4, 22);
			this.m_PageAdvanced.Name = "m_PageAdvanced";
			this.m_PageAdvanced.Padding = new System.Windows.Forms.Padding(3);
			this.m_PageAdvanced.Size = new System.Drawing.Size(362, 404);
			this.m_PageAdvanced.TabIndex = 1;
			this.m_PageAdvanced.Text = "מתקדם";
			this.m_PageAdvanced.UseVisualStyleBackColor = true;
			// 
			// m_PropertyGridStandard
			// 
			this.m_PropertyGridStandard.AdvancedView = false;
			this.m_PropertyGridStandard.BackColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.m_PropertyGridStandard.CommentsForeColor = System.Drawing.Color.Black;
			this.m_PropertyGridStandard.CommentsHeight = 70;
			this.m_PropertyGridStandard.CommentsVisibility = true;
			this.m_PropertyGridStandard.DisabledForeColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_PropertyGridStandard.DrawingManager = VisualHint.SmartPropertyGrid.PropertyGrid.DrawManagers.Office2003;
			this.m_PropertyGridStandard.ForeColor = System.Drawing.Color.Black;
			this.m_PropertyGridStandard.GridBackColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.GridColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.GridForeColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.HighlightedTextColor = System.Drawing.Color.Black;
			this.m_PropertyGridStandard.LazyLoading = true;
			this.m_PropertyGridStandard.Location = new System.Drawing.Point(3, 3);
			this.m_PropertyGridStandard.Name = "m_PropertyGridStandard";
			this.m_PropertyGridStandard.NeedsControlKeyForHyperlinks = true;
			this.m_PropertyGridStandard.propInPlaceTextBoxType = null;
			this.m_PropertyGridStandard.ReadOnlyForeColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.ReadOnlyVisual = VisualHint.SmartPropertyGrid.PropertyGrid.ReadOnlyVisuals.Grayed;
			this.m_PropertyGridStandard.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_PropertyGridStandard.SelectedBackColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.SelectedNotFocusedBackColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridStandard.ShowDefaultValues = true;
			this.m_PropertyGridStandard.Size = new System.Drawing.Size(346, 388);
			this.m_PropertyGridStandard.TabIndex = 1;
			this.m_PropertyGridStandard.ToolbarVisibility = true;
			// 
			// m_PropertyGridAdvanced
			// 
			this.m_PropertyGridAdvanced.AdvancedView = true;
			this.m_PropertyGridAdvanced.BackColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridAdvanced.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.m_PropertyGridAdvanced.CommentsHeight = 70;
			this.m_PropertyGridAdvanced.CommentsVisibility = true;
			this.m_PropertyGridAdvanced.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_PropertyGridAdvanced.DrawingManager = VisualHint.SmartPropertyGrid.PropertyGrid.DrawManagers.Office2003;
			this.m_PropertyGridAdvanced.GridBackColor = System.Drawing.Color.Snow;
			this.m_PropertyGridAdvanced.GridColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridAdvanced.LazyLoading = true;
			this.m_PropertyGridAdvanced.Location = new System.Drawing.Point(3, 3);
			this.m_PropertyGridAdvanced.Name = "m_PropertyGridAdvanced";
			this.m_PropertyGridAdvanced.NeedsControlKeyForHyperlinks = true;
			this.m_PropertyGridAdvanced.propInPlaceTextBoxType = null;
			this.m_PropertyGridAdvanced.ReadOnlyForeColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridAdvanced.ReadOnlyVisual = VisualHint.SmartPropertyGrid.PropertyGrid.ReadOnlyVisuals.Grayed;
			this.m_PropertyGridAdvanced.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.m_PropertyGridAdvanced.SelectedNotFocusedBackColor = System.Drawing.SystemColors.Control;
			this.m_PropertyGridAdvanced.ShowDefaultValues = true;
			this.m_PropertyGridAdvanced.Size = new System.Drawing.Size(356, 398);
			this.m_PropertyGridAdvanced.TabIndex = 0;
			this.m_PropertyGridAdvanced.ToolbarVisibility = true;
			// 
			// ObjectBrowser
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(370, 430);
			this.Controls.Add(this.m_TabControl);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ObjectBrowser";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "סייר אובייקטים";
			this.TopMost = true;
			this.m_TabControl.ResumeLayout(false);
			this.m_PageStandard.ResumeLayout(false);
			this.m_PageAdvanced.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize) (this.m_PropertyGridStandard)).EndInit();
			((System.ComponentModel.ISupportInitialize) (this.m_PropertyGridAdvanced)).EndInit();
			this.ResumeLayout(false);
		}
		private System.Windows.Forms.TabControl m_TabControl;
		private System.Windows.Forms.TabPage m_PageStandard;
		private AceSPG m_PropertyGridStandard;

		/// <summary>
		/// Created in the constructor rather than in InitializeComponent.
		/// </summary>
		private ContextMenuStrip m_PropertyGridContextMenu;

		private System.Windows.Forms.TabPage m_PageAdvanced;

		private AceSPG m_PropertyGridAdvanced;

		#endregion

		#endregion

	}
}
