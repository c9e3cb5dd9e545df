#region

using System.Drawing;
using System.Windows.Forms;

#endregion

namespace Solvelin.Ace.UI
{
	public partial class LTRTDetails : LTRTDetailsBasic
	{
		private void InitializeComponent()
		{
			SuspendLayout();
			// 
			// LTRTDetails
			// 
			Name = "LTRTDetails";
			Size = new System.Drawing.Size(517, 256);
			ResumeLayout(false);

		}
	}

	// ********************************************************************
	[MziControl("פרטים לנייר", "הצגת פרטים לנייר ", "__DetailsIcon.png", MziControlUsage.Never, "מידע לנייר בודד")]
	[PermanentControl]
	// ********************************************************************
	public class EmailDummyDetailsControl : LTRTDetails
	{
		public EmailDummyDetailsControl()
		{
		}
	}
	
}
