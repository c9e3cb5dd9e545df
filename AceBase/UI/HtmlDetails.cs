/*
 * Declares the public details control, which reuses HtmlDetailsBase with the application's
 * HtmlDetailsPageNew page and sets m_SupportAccount when it is constructed.
 */
using Solvelin.Ace.Util;
using System.ComponentModel;
using Lanralin.Core;
using Lanralin.Collections;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// פרטים לנייר על גבי נייר
	/// </summary>
	[MziControl("פרטים לנייר", "הצגת פרטים לנייר", "__DetailsIcon.png", MziControlUsage.Public, "מידע לנייר בודד")]
	[TypeConverter(typeof(MziControlTypeConverter))]
	[AceBridge(AceBridgeType.CommandSink)]
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	[NeededTool("Solvelin.Ace.UI.ParamChooser")]
	public class HtmlDetails : HtmlDetailsBase
	{
		public HtmlDetails()
            : base(AceBase.ApplicationOptions.HtmlDetailsPageNew)
		{
			m_SupportAccount = true;
		}
        
	}

}
