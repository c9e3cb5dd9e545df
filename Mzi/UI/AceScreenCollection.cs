/*
 * Typed saveable collection of AceScreen items that adds no behavior of its own.
 */
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	[SaveAsElement]
	public class AceScreenCollection : AceCollection<AceScreen>
	{
		public AceScreenCollection()
		{
		}
	}
}
