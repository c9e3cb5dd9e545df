/*
 * A view object that wraps a single MziPage and exposes its caption, image, command-panel flag,
 * drawn panels and mesh, with fallback values while no page is set. The page can be assigned only
 * once, so the view stays bound to one page. Context-menu commands come back through MenuClick,
 * because both ShowMenu overloads pass it as the callback to LanralinMenuManager. MenuClick then
 * routes each command to removal, renaming, duplication, tab placement, image or style changes.
 * Removal is queued as an undoable command, and PerformRemove does the actual removal from the
 * owning notebook's PageViewCollection.
 */
using Infragistics.Win;
using Infragistics.Win.UltraWinTabs;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.ComponentModel;
	using Lanralin;

	[AceView("MziPage")]
	public class MziPageView : MziObject, IMziGuiObject
	{
		#region MziPage
		private MziPage m_MziPage;
		[Saveable]
		public MziPage MziPage
		{
			get { return m_MziPage; }
			set
			{
				// A null value, or the page already held, is ignored. Once a page is set, any
				// different value is logged and rejected, so the binding never changes afterwards.
				if (value == null || value == m_MziPage)
					return;
				
				if (m_MziPage != null)
				{
					Logger.WriteInfo("It is not allowed to change the AcePage property after it was set");
					return;
				}
				
				m_MziPage = value;
			}
		}
		#endregion
		
		/// <summary>
		/// Counter for numbered copy names; it starts at 2 and advances on each name clash in
		/// AddPage, separately for each view instance.
		/// </summary>
		private int m_copyPage = 2;
		
		public MziPageView()
		{

		}

		public override string ToString()
		{
			if (m_MziPage == null)
				return Locale.GetString("ריק");
			return m_MziPage.Caption;
		}

		[GlobalizedDisplayName("כותרת"), GlobalizedCategory("Properties")]
		public override string Caption
		{
			get { return MziPage == null ? String.Empty : MziPage.Caption; } 
			set
			{
				// Null or empty text, a missing page, and an unchanged caption all return early,
				// so PropertyChanged fires only on a real change.
				if (String.IsNullOrEmpty(value))
					return;
				if (MziPage == null)
					return;
				if (MziPage.Caption == value)
					return;
				MziPage.Caption = value;
				OnPropertyChanged();
			}
		}

		[GlobalizedDisplayName("תמונה"), GlobalizedCategory("Properties")]
		public Image Image
		{
			get { return MziPage == null ? ImageLoader.DefaultImage : MziPage.Image; } 
			set
			{
				// Unlike Caption, there is no equality check here, so assigning the current image
				// still raises PropertyChanged.
				if (value == null)
					return;
				if (MziPage == null)
					return;
				{
					MziPage.Image = value;
					OnPropertyChanged();
				}
			}
		}
		
		[AceObject]
		public DrawnPanelCollection DrawnPanelCollection
		{
			get { return MziPage == null ? null : MziPage.DrawnPanelCollection; } 
		}
		
		public MziNotebook MziNotebook
		{
			// Looked up through MziNotebook.GetWindow on every access; PerformRemove and the Add
			// command both check the result for null.
			get { return MziNotebook.GetWindow(MziPage); }
		}
		
		public void Remove()
		{
			// The page is not removed here: a RemovePageCommand goes onto the command manager's
			// undo list and the application is marked dirty.
			var cmd = new RemovePageCommand(this);
			var app = MziGui.Application;
			app.AceCommandManager.AddToUndoList(cmd, true);
			app.Dirty = true;
		}

		public void PerformRemove()
		{
			if ((MziNotebook == null))
				return;
			MziNotebook.PageViewCollection.Remove(this);
		}
		public override List<ICommand> GetCurrentCommands(object caller)		
		{
			// Returns a new empty list on each call.
			return new List<ICommand>();
		}
		
		public void ShowProperties()
		{
			MziGui.Application.ShowPropertiesForObject(this);
		}

		[AceObject]
		public MziMesh MziMesh
		{
			get { return MziPage == null ? null : MziPage.MziMesh; }
		}

		[GlobalizedDisplayName("הראה לוח פקודות"), GlobalizedCategory("Properties"), DefaultValue(true)]
		[Saveable]
		public bool ShowCommands
		{
			// Reads true while no page is set, matching the DefaultValue attribute; the setter
			// drops the value in that case.
			get { return MziPage == null ? true : MziPage.ShowCommands;  }
			set { if (MziPage != null) MziPage.ShowCommands = value;  }
		}
		


		private void SetTabOrientation(TabOrientation orientation)
		{
			// Sets the orientation on the whole notebook, so it affects every tab, not just this
			// page.
			MziNotebook.TabOrientation = orientation;
		}
		
		public MziPageView Clone()
		{
			var page = new MziPageView();

			page.Caption = Caption;
			page.Image = Image;
			// When this view has no page, the copy has none either.
			if (MziPage != null)
				page.MziPage = MziPage.Clone();
			
			return page;
		}

		private void AddPage(MziPageView acePageView)
		{
			var col = MziNotebook.PageViewCollection;
			// The name starts as the copy prefix plus this caption. Each existing view is checked
			// in a single pass, and on a match the name switches to the numbered form. For
			// example, with caption A and counter 2, a clash gives the name with 2 and leaves the
			// counter at 3. Views later in the same pass are compared against the updated name.
			var name = String.Format("{0} {1}", "עותק של ", Caption);
			foreach (var apv in col)
				if (apv.Caption == name)
					name = String.Format("{0} {1} {2} {3}", "עותק ", m_copyPage++, "של ", Caption);
			// Precondition: the clone must have a page, because its page is renamed without a null
			// check.
			acePageView.MziPage.Caption = name;
			// Only the cloned page model is handed to the notebook, not the cloned view.
			MziNotebook.AddPage(acePageView.MziPage, -1);
		}
		
		public void Duplicate()
		{
			// Both the Duplicate and Copy menu commands come here.
			var pageview = Clone();
			AddPage(pageview);
		}

		private bool AllowDelete
		{
			get { return MziNotebook.PageViewCollection.Count > 1; }
		}
		
		private bool ActiveStatus
		{
			get { return MziPage.ActiveStatus; }
		}

		public void ShowMenu(Control c, Point at)
		{
			// Opens the menu component named Main, with this view as the target object.
			ShowMenu(c, this, "Main", at);
		}

		public void MenuClick(string component, string cmd, string parm)
		{
			// Only cmd is used; component and parm are ignored, and unknown commands do nothing.
			switch (cmd)
			{
				case "Remove":
					Remove(); break;
				case "Rename":
					var str = MziGui.RenameDialogBox("שנה שם דף", Caption);
					// A cancelled or empty dialog result leaves the caption unchanged.
					if (!String.IsNullOrEmpty(str))
						Caption = str;
					break;
				case "Duplicate":
					Duplicate(); break;
				case "Copy":
					Duplicate(); break;
				case "Add":
					if (MziNotebook != null)
						MziNotebook.MenuClick(null, "NewPage", null);
					break;
				case "BottomRight":
					SetTabOrientation(TabOrientation.BottomRight);
					break;
				case "BottomLeft":
					SetTabOrientation(TabOrientation.BottomLeft);
					break;
				case "LeftBottom":
					SetTabOrientation(TabOrientation.LeftBottom);
					break;
				case "LeftTop":
					SetTabOrientation(TabOrientation.LeftTop);
					break;
				case "RightBottom":
					SetTabOrientation(TabOrientation.RightBottom);
					break;
				case "RightTop":
					SetTabOrientation(TabOrientation.RightTop);
					break;
				case "TopLeft":
					SetTabOrientation(TabOrientation.TopLeft);
					break;
				case "TopRight":
					SetTabOrientation(TabOrientation.TopRight);
					break;
				case "ChangeImage":
					// The file dialog starts in the Image folder under the run directory; a null
					// result keeps the current image.
					var img = MziGui.ChangeImageFileDialog(Path.Combine(AceFile.Instance.RunDir, "Image"));
					if (img != null)
						Image = img;
					break;
				case "StyleBorder":
					// StyleBorder styles the page model, while StyleTab styles the owning
					// notebook.
					MziGui.Application.ShowStyleDialog(MziPage);
					break;
				case "StyleTab":
					MziGui.Application.ShowStyleDialog(MziNotebook);
					break;
				case "Properties":
					MziGui.Application.ShowPropertiesForObject(this);	
					break;
			}
		}

		public void ShowMenu(string component, Point at)
		{
			LanralinMenuManager.Instance.ShowMenu(this, component, at, MenuClick);
		}

		public void ShowMenu(Control c, object obj, string component, Point at)
		{
			LanralinMenuManager.Instance.ShowMenu(c, obj, component, at, MenuClick);
		}
	}
}
