/*
 * A string collection saved as an element, adding nothing to its base class.
 */
using System;
using Lanralin;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	#region CollapsedGroupsCollection
	[SaveAsElementAttribute()]
	public class CollapsedGroupsCollection : AceCollection<String>
	{
		public CollapsedGroupsCollection()
		{
		}
  }
  #endregion
}
