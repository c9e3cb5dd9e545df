/*
 * Grid control bound to the JackGrid page and the jackgrid template, navigated to an empty item on
 * construction.
 */
using System.ComponentModel;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	[MziControl("טבלת מסחר", "מסחרהוראות", "__orders.png", MziControlUsage.All, "Jack")]
	[TypeConverter(typeof(MziControlTypeConverter))]
	public class HtmlJackGrid : HtmlGridBase
	{
		public HtmlJackGrid()
			: base(AceBase.ApplicationOptions.JackGrid)
		{
			m_HtmlTemplate = "jackgrid";
			DoItemNavigate(new Item(""));
		}

	}
}
