/*
 * Holds the page views and tracks the selected one, raising SelectedPageViewChanged when the
 * selection is changed through the setter or InternalSetPageView. Selecting a view deactivates the
 * previous view's page. It activates the new page only when the new view's notebook lies in the
 * currently selected zone. GetAcePageView maps a page back to its view.
 */
using System;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
	// -------------------------------------------------------------------------
	[AceObjectImage("Solvelin.Ace.UI.Resources.pages.png;Mzi"), SaveAsElement] 
	public class MziPageViewCollection : AceCollectionWithEvents<MziPageView>
	{
		private MziPageView m_SelectedPageView;

		// ---------------------------------------------------------------------
		public override string ToString() 
			{return Locale.GetString("דפים");}

		// ---------------------------------------------------------------------
		[GlobalizedDisplayName("דף נוכחי")]
		[GlobalizedCategory("Properties")]
		public MziPageView SelectedPageView
		{
			get
			{
				if (m_SelectedPageView != null)
					return m_SelectedPageView;

				// With exactly one view and nothing selected, the getter caches that view as the
				// selection without raising the event.
				if (Count == 1)
				{
					m_SelectedPageView = this[0];
					return m_SelectedPageView;
				}

				return null;
			}

			set
			{
				// Clearing with null neither raises the event nor deactivates the previously
				// selected page.
				if (value == null)
				{
					m_SelectedPageView = null;
					return;
				}

				// Assigning the already-selected view returns early, so no duplicate event or
				// status change occurs.
				if (m_SelectedPageView == value)
					return;

				if (m_SelectedPageView != null && 
					m_SelectedPageView.MziPage != null)
				{
					m_SelectedPageView.MziPage.SetActiveStatus(false);
				}

				// This stores the view and raises the event without any activation logic. Code in
				// the assembly can call it directly to change the selection without touching
				// active status.
				InternalSetPageView(value);

				// send active status only for the page in the selected zone
				MziZone selectedZone = MziGui.Application.ZoneCollection.SelectedZone;
				// Before any zone is selected, the new view becomes selected but its page is left
				// inactive.
				if (selectedZone == null) // not initialized yet
					return;
					
				if (value.MziNotebook != null && 
					MziNotebook.IsInZone(value.MziNotebook, selectedZone) && 
					value.MziPage != null)
				{
					value.MziPage.SetActiveStatus(true);
				}
			}
		}	// public MziPageView SelectedPageView
		
		// -------------------------------------------------------------------------
		internal void InternalSetPageView(MziPageView acePageView)
		{
			m_SelectedPageView = acePageView;

			if (SelectedPageViewChanged != null)
				SelectedPageViewChanged(this, EventArgs.Empty);
		}

		// -------------------------------------------------------------------------
		public MziPageView GetAcePageView(MziPage page)
		{
			foreach (MziPageView acePageView in this)
			{
				// Matches by reference and returns the first view for the page, or null if no view
				// holds it.
				if (acePageView.MziPage == page)
					return acePageView;
			}
			return null;
		}

		// -------------------------------------------------------------------------
		public override string Id
			{get {return string.Empty;}}

		// -------------------------------------------------------------------------
		public event EventHandler SelectedPageViewChanged;

	}	// public class MziPageViewCollection : AceCollectionWithEvents<MziPageView>
}
