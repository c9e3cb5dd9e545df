using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;

namespace Solvelin.Ace.UI
{
	#region class MziGui
	public static class MziGui
	{
		#region variables
		private static IApplication m_Application;
		private static System.Drawing.Rectangle m_RestoreRectangle = System.Drawing.Rectangle.Empty;
		private static IMziControl m_MaximizedControl;
		private static MaxAcePage m_MaxPage;
		private static MziZone m_MaxZone;
		private static MaxPlaceHolderControl m_PlaceHolderControl;
		private static MaxMziNotebookView m_MaxView;
		#endregion

		#region public properties
		public static IApplication Application { get { return m_Application; } set { m_Application = value; } }
		/// <summary>
		/// Setting is ignored without an application, but reading needs one.
		/// </summary>
		public static bool Dirty { get { return m_Application.Dirty; } set { if (m_Application != null) m_Application.Dirty = value; } }
		public static int MaxAllowedNotebooks { get { return m_Application.MaxAllowedNotebooks; } }
		/// <summary>
		/// Specifies whether toolbars located on the left or right edge of the screen are included in the page.
		/// </summary>
		public static bool PageLeftEdgeToolbars { get; set; }
		/// <summary>
		/// Specifies whether a duplicated, floating page (as with detaching a page) is created as a separate Windows float pane, or as a MZI-sKIP page within the frame floating window.
		/// </summary>
		public static bool NewPageWithFloatingWindow { get; set; }
		/// <summary>
		/// Determines whether the user can drop a control with drag to a different frame window.
		/// By default this is prohibited, however for dragging from a toolbar notebook to a page notebook 
		/// the restriction is removed internally. As a general rule it is better that the user does not change 
		/// the frame window of the controls, but uses another page for the controls from a different frame window.
		/// </summary>
		public static bool AllowFramewinCrossings { get; set; }
		/// <summary>
		/// A string displayed in the SplitterPanel context menu as an information only option.
		/// </summary>
		public static string SplitterPanelInfoText { get; set; }
		#endregion

		#region read-only properties
		public static int MaxAllowedZones { get { return m_Application.MaxAllowedZones; } }
		public static bool AllowSplitters { get { return m_Application.AllowSplitters; } }

		/// <summary>
		/// returns the current application's maximize mode
		/// </summary>
		public static MaximizeType MaximizeMode
		{
			get { return m_Application.MaximizeMode; }
		}

		/// <summary>
		/// returns the currently maximized MZI control (null if nothing is maximized)
		/// </summary>
		public static IMziControl MaximizedControl
		{
			get { return m_MaximizedControl; }
		}

		public static Boolean IsMaximized(IMziControl control)
		{
			if (MaximizeMode != MaximizeType.MaximizeToParent)
			{
				return (control == m_MaximizedControl);
			}
			
			//Sometimes the maximized control is not the same object as the control that is passed in. Return true if the form matches.
			if (control == m_MaximizedControl)
			{
				return true;
			}

			var passedInControlCtrl = control as System.Windows.Forms.Control;

			var maximizedControlCtrl = m_MaximizedControl as System.Windows.Forms.Control;

			if (passedInControlCtrl == null || maximizedControlCtrl == null)
			{
				return false;
			}

			var passedInFrame = MziFrameWin.GetAceFrameWin(passedInControlCtrl);
			return passedInFrame != null && passedInFrame == MziFrameWin.GetAceFrameWin(maximizedControlCtrl);
		}

		/// <summary>
		/// returns the current MaxPlaceholderControl (null if nothing is maximized)
		/// </summary>
		public static MaxPlaceHolderControl MaxPlaceHolderControl
		{
			get { return m_PlaceHolderControl; }
		}

		/// <summary>
		/// returns the current MaxMziNotebookView (null if nothing is maximized)
		/// </summary>
		internal static MaxMziNotebookView MaxView
		{
			get { return m_MaxView; }
		}
		#endregion

		#region private methods
		/// <summary>
		/// returns the position of the first screen if the screen with the MziControl is maximized. 
		/// This is used for the notebook inside the frame maximization mode.
		/// Otherwise it returns the default_pos argument.
		/// </summary>
		/// <param name="view"></param>
		/// <param name="default_pos"></param>
		/// <returns></returns>
		private static System.Drawing.Point GetMaxViewPosition(MziControlView view, System.Drawing.Point default_pos)
		{
			// A single screen, a missing view or a missing article all keep the given default
			// position.
			Point ret = default_pos;
			if (view == null)
			{
				return ret;
			}

			MziArticle art = view.GetCurrentArticle();
			if (art == null)
			{
				return ret;
			}
			
			//only one screen is configured
			if (System.Windows.Forms.Screen.AllScreens.Length == 1)
			{
				return ret;
			}

			int screenId = Solvelin.Ace.Util.Window.GetScreenId(art.FindForm());
			// In this mode the notebook goes to the other screen: screen 0 maps to 1 and any other
			// screen maps to 0, so with three or more screens it always lands on screen 0.
			if (MaximizeMode == MaximizeType.NewNotebookInOtherScreen)
			{
				if (screenId == 0)
				{
					screenId = 1;
				}
				else
				{
					screenId = 0;
				}
			}
			ret = System.Windows.Forms.Screen.AllScreens[screenId].WorkingArea.Location;
			return ret;
		}
#endregion

		#region public methods
		/// <summary>
		/// Gets the current screen working area.
		/// </summary>
		/// <returns></returns>
		public static System.Drawing.Size GetCurrentScreenWorkingArea()
		{
			// The screen under the mouse is used, not the screen of any particular form.
			int screenId = Solvelin.Ace.Util.Window.GetScreenId(System.Windows.Forms.Control.MousePosition);
			return System.Windows.Forms.Screen.AllScreens[screenId].WorkingArea.Size;
		}

		/// <summary>
		/// Makes a given MZI control a maximized one . 
		/// Depending on the application settings the Control is maximized to the frame window, or into a new notebook.
		/// If control is null then the function simply clears the current maximized (if any) by restoring it into its original 
		/// position. If before calling this function there is an MZI control maximized, then it is restored back to 
		/// its original position.
		/// </summary>
		/// <param name="control"></param>
		/// <returns></returns>
		public static void MaximizeMziControl(IMziControl control)
		{
			MaximizeMziControl(control, m_Application.MaximizeMode);
		}

		public static void MaximizeMziControl(IMziControl control, MaximizeType maxType)
		{
			//already maximized in the current mode; do nothing
			if (m_MaximizedControl == control)
			{ 
				return; 
			}

			//there is another maximized control, restore it back to its original location
			if (m_MaximizedControl != null)
			{
				//If they're in the same notebook, just restore the maximized mode, don't create/destroy all of that nonsense; it causes flicker.
				var maxControlCtrl = m_MaximizedControl as Control;
				var passedInControlCtrl = control as System.Windows.Forms.Control;

				var maxControlPage = MziPage.GetPage(maxControlCtrl);
				var passedInControlPage = MziPage.GetPage(passedInControlCtrl);

				// The old page is read before the restore because restoring moves the maximized
				// control back and changes which page it sits in; if both controls share a page,
				// the restore alone is the whole job and nothing is maximized afterwards.
				RestoreMaximizedMziControl();

				if (maxControlPage == passedInControlPage)
				{
					return;
				}
			}

			//already maximized just placeholder
			if (control is MaxPlaceHolderControl) 
			{ 
				return; 
			}
			// The field is set before the null check, so passing null leaves nothing maximized
			// after any restore above.
			m_MaximizedControl = control;

			//no control
			if (control == null) 
			{ 
				return; 
			}

			//Maximize to parent, just set the form size to the size of the Mesh
			if (maxType == MaximizeType.MaximizeToParent)
			{
				MaximizeMziControlInParent();
				return;
			}

			//otherwise maximize into a new notebook view
			m_MaxZone = m_Application.ZoneCollection.SelectedZone;
			if (m_MaxZone == null) 
			{ 
				return; 
			}

			if (control is System.Windows.Forms.Control)
				((System.Windows.Forms.Control)control).Update();

			m_PlaceHolderControl = AceObjectsCreator.Create("Solvelin.Ace.UI.MaxPlaceHolderControl") as MaxPlaceHolderControl;
			if (m_PlaceHolderControl == null) 
			{ 
				return; 
			}
			m_PlaceHolderControl.MaximizedControl = control;

			//maximize to new notebook view
			var controlView = MziControlView.GetMziControlView(control);
			var splitterPanel = MziSplitterPanel.GetMziSplitterPanel(control as Control);

			m_MaxView = new MaxMziNotebookView();
			m_MaxZone.WindowViewCollection.Add(m_MaxView);
			m_MaxPage = new MaxAcePage();
			//we create the notebook and set the location while not visible to prevent user seeing random tabs flash 
			m_MaxView.MziNotebook.Visible = false;
			m_MaxView.MziNotebook.InternalAddPage(m_MaxPage, -1);
			m_MaxView.Caption = "החלון הוגדל למסך מלא. סגור כדי להחזיר למקומו";

			//hang on to the article I am going to be moving this control away from and re-add it to later 
			//to restore to the proper position
			var orgArticle = MziArticle.GetArticle(control as Control);
			// The position is taken while the control is still in its original article, since it
			// depends on the screen of that article's form.
			var pos = GetMaxViewPosition(controlView, m_MaxView.MziNotebook.Location);

			int orgArticleSelectedIndex = 0;
			if (orgArticle != null)
				orgArticleSelectedIndex = orgArticle.ControlViewCollection.SelectedIndex;

			//tell the original MZI control that we want it back to its original position
			if (splitterPanel != null) 
				splitterPanel.InternalAddControl(m_PlaceHolderControl, orgArticleSelectedIndex);

			if (controlView != null) 
			{
				// CanDispose stays false while the view is removed from its article and re-added,
				// so the move does not dispose the panel; it is set back to true once the view has
				// a new home.
				controlView.MziControlPanel.CanDispose = false;

				if (orgArticle != null)
					orgArticle.ControlViewCollection.Remove(controlView);

				m_MaxPage.MziMesh.SplitterPanel.InternalAddControlView(controlView, -1);
				controlView.MziControlPanel.CanDispose = true;
			}
			else m_MaxPage.MziMesh.SplitterPanel.AddControl(control);//otherwise maximize SplitterPanel instead of ControlView

			m_MaxView.MziNotebook.Location = pos;
			m_MaxView.MziNotebook.Visible = true;
			m_MaxView.WindowEventsEnabled = true;

			if (orgArticle != null)
			{
				orgArticle.SetMaximizeStatus(true, false);
				// A negative index means nothing was selected, so the old selection is only
				// written back when it is zero or more.
				if (orgArticleSelectedIndex >= 0)
				{
					orgArticle.ControlViewCollection.SelectedIndex = orgArticleSelectedIndex;
				}
			}

			m_MaxView.MziNotebook.BringToFront();

			//Tell MziArticle that it is actually maximized now
			var currentControlView = MziControlView.GetMziControlView(control);
			if (currentControlView != null)
			{
				var currentArticle = currentControlView.GetCurrentArticle();
				if (currentArticle != null)
				{
					currentArticle.SetMaximizeStatus(true, true);
				}
			}
		}

		/// <summary>
		/// Maximizes the current maximized MZI control in its parent, by setting the size of the parent form to the size of the Mesh control.
		/// (That way the user can use all window ans mesh control related methods for the MZI control itself too.
		/// </summary>
		private static void MaximizeMziControlInParent()
		{
			if (m_MaximizedControl == null)
			{
				return;
			}

			var ctrl = m_MaximizedControl as Control;
			if (ctrl == null)
			{
				return;
			}


			bool wasInSplitter = false;

			//make sure it is jumped out
			MziFrameWin frame = MziFrameWin.GetAceFrameWin(ctrl);
			// A control with no frame window sits in a splitter; it is jumped out first so there
			// is a frame to enlarge, and that fact is stored so the restore can undo it.
			if (frame == null)
			{
				MziArticle art = MziArticle.GetArticle(ctrl);
				if (art == null)
				{
					return;
				}
				wasInSplitter = true;
				art.MakeJumpout();
			}
			frame = MziFrameWin.GetAceFrameWin(ctrl);
			if (frame == null)
			{
				return;
			}
			// The frame's bounds are kept so the restore can put it back; an empty rectangle there
			// means no frame maximize is pending.
			m_RestoreRectangle = new System.Drawing.Rectangle(frame.Location, frame.Size);
			MziMesh mesh = MziMesh.GetMesh(frame);
			if (mesh == null)
			{
				return;
			}
			// The frame is placed at the mesh origin and given the mesh size, so it covers the
			// whole mesh.
			frame.Location = new System.Drawing.Point(0, 0);
			frame.Size = new Size(mesh.Width, mesh.Height);

			//Tell MziArticle that it is actually maximized now
			MziArticle article = MziArticle.GetArticle(ctrl);
			if (article == null)
			{
				return;
			}
			article.SetMaximizeStatus(true, true);
			article.MaxFromSplitter = wasInSplitter;
		}

		/// <summary>
		/// If there are any Jumpouts visible, this method closes them.
		/// </summary>
		public static void CloseAllJumpouts()
		{
			JumpoutArticle.CloseAll();
		}

		/// <summary>
		/// Restores the maximized MZI control to its original position. Works in both Maximize-in-Parent window, 
		/// as well as with the MaximizeWindowinNotebook mode.
		/// </summary>
		public static void RestoreMaximizedMziControl()
		{
			//now in case of maximizing to frame window we are done
			if (MaximizeMode == MaximizeType.MaximizeToParent && m_PlaceHolderControl == null)
			{
				RestoreMaximizedMziControlInParent();
				return;
			}
			
			IMziControl orgControl = m_MaximizedControl;
			// The field is cleared before the early returns below, so even a partial restore
			// leaves no control recorded as maximized.
			m_MaximizedControl = null;
		
            if (m_PlaceHolderControl == null)
            {
                return;
            }
			
			if (orgControl == null) 
			{ 
				return;
			}
			
			var placeHolderControlView = MziControlView.GetMziControlView(m_PlaceHolderControl);
			if (m_MaxPage == null) 
			{ 
				return;
			}
			
			var splitterPanel = MziSplitterPanel.GetMziSplitterPanel(m_PlaceHolderControl);
			
			//Find out which MziArticle is now the "original" one
			var articleOfThePlaceHolderControl = MziArticle.GetArticle(m_PlaceHolderControl);
			
			int placeHolderControlPosition = 0;
			if (articleOfThePlaceHolderControl != null && placeHolderControlView != null)
			{
				// The placeholder's index is read before it is removed, so the original control
				// can be inserted at the same position and that position selected again.
				placeHolderControlPosition = articleOfThePlaceHolderControl.ControlViewCollection.IndexOf(placeHolderControlView);
			}

			var orgArticle = MziArticle.GetArticle(orgControl as Control);
			if (orgArticle == null)
			{ 
				return;
			}

			var controlView = MziControlView.GetMziControlView(orgControl);
			if (controlView == null) 
			{ 
				return;
			}

			//CanDispose is set to false here and reset to true after the move
			controlView.MziControlPanel.CanDispose = false;

			if (orgArticle != null)
			{
				orgArticle.ControlViewCollection.Remove(controlView);
			}

			if (splitterPanel != null)
			{
				splitterPanel.InternalAddControlView(controlView, placeHolderControlPosition);
			}

			//reset CanDispose to true
			controlView.MziControlPanel.CanDispose = true;

			if (articleOfThePlaceHolderControl != null)
			{
				// The placeholder is removed only after the original view has been added in its
				// place, so the article is not left empty in between.
				articleOfThePlaceHolderControl.ControlViewCollection.Remove(placeHolderControlView);
                //re-index the selected index
                articleOfThePlaceHolderControl.ControlViewCollection.SelectedIndex = placeHolderControlPosition;
			}
			//close maxView and forget it; 
			if (Application.PageCollection.Contains(m_MaxPage))
			{
				Application.PageCollection.Remove(m_MaxPage);
			}
			
			//clear the page-views
			m_MaxView.MziNotebook.PageViewCollection.Clear();

			m_MaxView.ForceClose();
			// The window view is removed internally so the control it held is not unpinned as it
			// would be by a normal close.
			m_MaxView.InternalRemoveWindowView();//We don't want to unpin the control!
			m_MaxView.MziNotebookViewCollection.Remove(m_MaxView);
			if (m_MaxZone != null && m_MaxZone.WindowViewCollection.Contains(m_MaxView))
			{
				m_MaxZone.WindowViewCollection.Remove(m_MaxView);
			}
			
			m_MaxView.Hide();
			m_PlaceHolderControl = null;
			
			//Tell MziArticle that it is not actually maximized any more
			var containerArticle = MziArticle.GetArticle(orgControl as Control);
			if (containerArticle != null)
			{
				containerArticle.SetMaximizeStatus(false, false);
			}
		}

		private static void RestoreMaximizedMziControlInParent()
		{
			if (m_MaximizedControl == null) 
			{ 
				return; 
			}
			System.Windows.Forms.Control ctrl = m_MaximizedControl as Control;
			if (ctrl == null) 
			{ 
				return; 
			}
			MziFrameWin frame = MziFrameWin.GetAceFrameWin(ctrl);
			if (frame == null) 
			{ 
				return; 
			}
			// If no bounds were saved, nothing is restored and the control stays recorded as
			// maximized.
			if (m_RestoreRectangle.IsEmpty) 
			{ 
				return; 
			}
			frame.Location = new Point(m_RestoreRectangle.X, m_RestoreRectangle.Y);
			frame.Size = new Size(m_RestoreRectangle.Width, m_RestoreRectangle.Height);
			m_RestoreRectangle = Rectangle.Empty;
			m_MaximizedControl = null;
			
			//Tell MziArticle that it is not actually maximized any more
			MziArticle article = MziArticle.GetArticle(ctrl);
			if (article == null)
			{
				return;
			}
			article.SetMaximizeStatus(false, false);
			// A control that came from a splitter is jumped out again to undo the jump-out made
			// when it was maximized.
			if (article.MaxFromSplitter == true)
			{
				article.MakeJumpout();
			}
		}

		/// <summary>
		/// Forwards the ace application event to the real Ace application
		/// </summary>
		/// <param name="eventType"></param>
		/// <param name="data"></param>
		/// <param name="data1"></param>
		public static void OnAceApplicationEvent(AceApplicationEventType eventType, object data, object data1)
		{
			m_Application.OnAceApplicationEvent(eventType, data, data1);
		}
		/// <summary>
		/// Forwards the ace application event to the real Ace application
		/// </summary>
		/// <param name="eventType"></param>
		/// <param name="data"></param>
		public static void OnAceApplicationEvent(AceApplicationEventType eventType, object data)
		{
			m_Application.OnAceApplicationEvent(eventType, data, null);
		}
		/// <summary>
		/// Forwards the ace application event to the real Ace application
		/// </summary>
		/// <param name="eventType"></param>
		public static void OnAceApplicationEvent(AceApplicationEventType eventType)
		{
			m_Application.OnAceApplicationEvent(eventType, null, null);
		}

		#region dialog boxes
		/// <summary>
		/// Displays a dialog box used to rename the caption of mziobjects
		/// </summary>
		/// <param name="header"></param>
		/// <param name="currentValue"></param>
		/// <returns></returns>
		public static string RenameDialogBox(string header, string currentValue)
		{
			var inputForm = new InputForm();
			inputForm.Header = header;
			inputForm.Text = currentValue;
			Point currentPosition = Control.MousePosition;
			int screenId = Solvelin.Ace.Util.Window.GetScreenId(currentPosition);
			System.Drawing.Rectangle rect = System.Windows.Forms.Screen.AllScreens[screenId].Bounds;
			
			// The dialog's lower-right corner is placed at the mouse, clamped to the right and
			// bottom edges of the screen under the mouse and to zero on the left and top; for
			// example with the mouse at x 300 and a form 400 wide, x becomes 0.
			int finalX = currentPosition.X;
			if (finalX > rect.Right)
			{
				finalX = rect.Right;
			}
			finalX = finalX - inputForm.Width;
			if (finalX < 0)
			{
				finalX = 0;
			}

			int finalY = currentPosition.Y;
			if (finalY > rect.Bottom)
			{
				finalY = rect.Bottom;
			}
			finalY = finalY - inputForm.Height;
			if (finalY < 0)
			{
				finalY = 0;
			}

			inputForm.Location = new Point(finalX, finalY);
			if (inputForm.ShowDialog() == DialogResult.OK)
			{
				// Cancel gives null, and OK gives the entered text with surrounding white space
				// removed.
				return inputForm.Text.Trim();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Displays the change title dialog box
		/// </summary>
		/// <param name="header"></param>
		/// <param name="orgUserCaption"></param>
		/// <returns></returns>
		public static string ChangeTitleDialog(string header, string orgUserCaption)
		{
			string orgCaption = orgUserCaption;
			bool appendHierAccountTitle = true;
			if (orgCaption != null)
			{
				// The value "!$" opens the dialog with the user-edit sign as text and with
				// appending the hierarchy account title turned off.
				if (orgCaption == "!$")
				{
					appendHierAccountTitle = false;
					orgCaption = Lanralin.AceConstants.UserEditCaptionSign;
				}
			}
			var changeTitleForm = new ChangeTitleForm();
			changeTitleForm.Header = header;
			changeTitleForm.Text = orgCaption;
			changeTitleForm.AppendHierAccountTitle = appendHierAccountTitle;
			Point currentPosition = Control.MousePosition;
			int screenId = Solvelin.Ace.Util.Window.GetScreenId(currentPosition);
			System.Drawing.Rectangle rect = System.Windows.Forms.Screen.AllScreens[screenId].Bounds;
			

			int finalX = currentPosition.X;
			if (finalX > rect.Right)
			{
				finalX = rect.Right;
			}
			finalX = finalX - changeTitleForm.Width;
			if (finalX < 0)
			{
				finalX = 0;
			}

			int finalY = currentPosition.Y;
			if (finalY > rect.Bottom)
			{
				finalY = rect.Bottom;
			}
			finalY = finalY - changeTitleForm.Height;
			if (finalY < 0)
			{
				finalY = 0;
			}

			changeTitleForm.Location = new Point(finalX, finalY);
			if (changeTitleForm.ShowDialog() == DialogResult.OK)
			{
				string caption = changeTitleForm.Text;
				// A trailing space keeps a typed "!$" apart from the special input value, and a
				// trailing "!" records that the title is not to be appended.
				if (caption == "!$")
				{
					caption = caption + " ";
				}
				if (!changeTitleForm.AppendHierAccountTitle)
				{
					caption = caption + "!";
				}
				return caption;
			}
			else
			{
				// On cancel the caller's original caption is returned unchanged, including "!$".
				return orgUserCaption;
			}
		}

		/// <summary>
		/// Displays an open file dialog to change a file
		/// </summary>
		/// <param name="imagesFolder"></param>
		/// <returns></returns>
		public static System.Drawing.Image ChangeImageFileDialog(string imagesFolder)
		{
			var openFileDialog = new OpenFileDialog();
			openFileDialog.InitialDirectory = imagesFolder;
			openFileDialog.Title = "בחר תמונה";
			openFileDialog.Filter = "תמונות|*.BMP;*.JPG;*.GIF;*.png;*.jpeg;*.tiff|All files (*.*)|*.*";
			
			if (openFileDialog.ShowDialog() == DialogResult.OK)
			{
				// Cancel returns null.
				return ImageLoader.Load(openFileDialog.FileName, true);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// A utility function to return the control's Type display name attribute
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		public static string GetDisplayName(System.Type t)
		{
			if (t == null) return null;
			// The display name attribute wins, then the registered control description name, then
			// the type's full name.
			var attrib = Reflection.GetAttribute(typeof(System.ComponentModel.DisplayNameAttribute), t) as DisplayNameAttribute;
			if (attrib != null)
				return attrib.DisplayName;
			else
			{
				MziControlDescription desc = AceControlsManager.Instance.GetMziControlDescription(t);
				if (desc != null)
					return desc.Name;

				return t.FullName;
			}
		}
		#endregion
		#endregion
	}
	#endregion
}
