/*
 * A page variant whose command visibility drives only the left and right tool strip panels of its
 * main panel, keeping top and bottom hidden. The constructor turns commands on and removes the
 * mesh's info link label when one is present.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;


using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MaxAcePage saveable object
	/// </summary>
	[TypeConverter(typeof(MziPageTypeConverter))]
	[Solvelin.Ace.AceObjectImageAttribute("Solvelin.Ace.UI.Resources.page.png;Mzi")]
	public class MaxAcePage : MziPage
	{
		public override bool ShowCommands
		{
			get
			{
				// The getter reports the left panel alone, which the setter keeps in step with the
				// right.
				return m_MainPanel.LeftToolStripPanelVisible;
			}
			set
			{
				m_MainPanel.TopToolStripPanelVisible = false;
				m_MainPanel.BottomToolStripPanelVisible = false;
				m_MainPanel.LeftToolStripPanelVisible = value;
				m_MainPanel.RightToolStripPanelVisible = value;
			}
		}

		public MaxAcePage()
		{
			ShowCommands = true;
		 
			// hide the info start label
			LinkLabel linkLabel = MziMesh.GetInfoLinkLabel();
			if (linkLabel != null)
			{
				MziMesh.Controls.Remove(linkLabel);
			}
		}
	}
}
