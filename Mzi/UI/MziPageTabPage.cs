/*
 * Hosts one page view's page inside a tab of the tab control. A thin strip, colored like the
 * selected tab, runs along the edge where the tabs sit, and the tab's text and image follow the
 * page. The constructor docks the page to fill the tab, builds the strip with SetTabPanel, and
 * adds both controls. It then subscribes to the page's PropertyChanged so later caption or image
 * changes reach the tab.
 */
using System;
using System.Windows.Forms;
using Lanralin;
using Solvelin.Ace;
using Infragistics.Win.UltraWinTabControl;

namespace Solvelin.Ace.UI
{
	// -----------------------------------------------------------------------
	internal class MziPageTabPage : UltraTabPageControl
	{
		private MziPageView m_AcePageView;

		// ---------------------------------------------------------
		internal MziPageTabPage(MziPageView acePageView, StdTabControl tabControl)
		{
			if (acePageView == null || acePageView.MziPage == null)
				throw new AceNullParameterException("acePageView");

			RightToLeft = RightToLeft.No;

			m_AcePageView = acePageView;
			MziPage psiPage = acePageView.MziPage;
	
			Size = Screen.PrimaryScreen.WorkingArea.Size;

			psiPage.Dock = DockStyle.Fill;

			SetTabPanel(tabControl);

			// The root panel ignores resizes while the page and strip are added. The flag must be
			// cleared only after both Controls.Add calls.
			psiPage.MziMesh.RootPanel.IgnoreResize = true;

			Controls.Add(psiPage);
			// WinForms docks controls in reverse z-order, so this later-added strip claims its
			// edge first. The fill-docked page then takes the remaining area.
			Controls.Add(m_TabPanel);

			psiPage.MziMesh.RootPanel.IgnoreResize = false;

			psiPage.PropertyChanged += new EventHandler(HandlePropertyChanged);
		}

		// ---------------------------------------------------------
		internal void SetTabPanel(StdTabControl tabControl)
		{
			// The strip is 3 pixels thick. Top and bottom orientations set its Height, and left
			// and right orientations set its Width. Any other orientation leaves the strip's dock
			// unchanged.
			int thickness = 3;
			switch (tabControl.TabOrientation)
			{
				case Infragistics.Win.UltraWinTabs.TabOrientation.TopLeft:
				case Infragistics.Win.UltraWinTabs.TabOrientation.TopRight:
					m_TabPanel.Dock = DockStyle.Top;
					m_TabPanel.Height = thickness;
					break;
				case Infragistics.Win.UltraWinTabs.TabOrientation.BottomLeft:
				case Infragistics.Win.UltraWinTabs.TabOrientation.BottomRight:
					m_TabPanel.Dock = DockStyle.Bottom;
					m_TabPanel.Height = thickness;
					break;
				case Infragistics.Win.UltraWinTabs.TabOrientation.LeftTop:
				case Infragistics.Win.UltraWinTabs.TabOrientation.LeftBottom:
					m_TabPanel.Dock = DockStyle.Left;
					m_TabPanel.Width = thickness;
					break;
				case Infragistics.Win.UltraWinTabs.TabOrientation.RightTop:
				case Infragistics.Win.UltraWinTabs.TabOrientation.RightBottom:
					m_TabPanel.Dock = DockStyle.Right;
					m_TabPanel.Width = thickness;
					break;
			}
			m_TabPanel.BackColor = tabControl.SelectedTabAppearance.BackColor;
		}

		// ---------------------------------------------------------
		private void HandlePropertyChanged(object sender, EventArgs e)
		{
			MziPage psiPage = m_AcePageView.MziPage;
			if (psiPage == null)
				return;

			// Tab stays null until this control is attached to a tab, so early property changes
			// are ignored.
			if (Tab == null)
				return;

			Tab.Text = psiPage.Caption;
			Tab.Appearance.Image = psiPage.ImageIndex;
		}

		// ---------------------------------------------------------
		internal MziPageView AcePageView
			{get{return m_AcePageView;}}

		/// <summary>
		/// Created at field initialization, so it already exists when the constructor calls
		/// SetTabPanel.
		/// </summary>
		private Panel m_TabPanel = new Panel();

	}	// internal class MziPageTabPage : UltraTabPageControl
}
