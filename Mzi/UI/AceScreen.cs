/*
 * Copies a Windows Forms Screen's full bounds and working area into a saveable object. The
 * parameterless constructor leaves both rectangles as Rectangle.Empty. Both setters are internal,
 * so code outside the assembly can only read the values.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Solvelin.Ace.UI
{
	[SaveAsElement]
	public class AceScreen : MziObject
	{
		public AceScreen()
		{
			m_Bounds = Rectangle.Empty;
			m_WorkingArea = Rectangle.Empty;
		}
		
		public AceScreen(Screen scr)
		{
			m_Bounds = scr.Bounds;
			m_WorkingArea = scr.WorkingArea;
		}



		#region Bounds
		
		private Rectangle m_Bounds;
		
		[GlobalizedDisplayName("רזולוציית מסך"), GlobalizedCategory("Properties")]
		[Saveable]
		public Rectangle Bounds
		{
			get { return m_Bounds; }
			internal set { m_Bounds = value; }
		}
		
		#endregion
		
		
		#region WorkingArea
		
		private Rectangle m_WorkingArea;
		
		[GlobalizedDisplayName("אזור עבודה"), GlobalizedCategory("Properties")]
		[Saveable]
		public Rectangle WorkingArea
		{
			get { return m_WorkingArea; }
			internal set { m_WorkingArea = value; }
		}

		#endregion
	}
}
