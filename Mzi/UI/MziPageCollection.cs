/*
 * Holds the application's pages as a collection that raises events. It can remove and dispose
 * every page that has no windows, and it can propose a numbered caption that no existing page
 * already uses. CleanOrphans works over a snapshot array. GetProposedCaption tries numbers upward
 * until a caption matches no page.
 */
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Text;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;

namespace Solvelin.Ace.UI
{
	// -----------------------------------------------------------------------------------
	[AceObjectImage("Solvelin.Ace.UI.Resources.pages.png;Mzi"), SaveAsElement] 
	public class MziPageCollection : AceCollectionWithEvents<MziPage>
	{
		// -------------------------------------------------------------------------------
		public override string ToString() 
			{return Locale.GetString("כל הדפים");}

		// -------------------------------------------------------------------------------
		public void CleanOrphans()
		{
			// Copy to an array first, because Remove inside a foreach over this collection would
			// change it while it is being enumerated.
			MziPage[] pages = new MziPage[Count];
			CopyTo(pages, 0);

			foreach (MziPage page in pages)
			{
				if (page.Windows.Count == 0)
				{
					this.Remove(page);
					// The page is disposed as soon as it leaves the collection, so callers must
					// not keep a reference to it for later use.
					page.Dispose();
				}
			}
		}

		// -------------------------------------------------------------------------------
		public override string Id
			{get {return string.Empty;}}

		// -------------------------------------------------------------------------------
		public string GetProposedCaption()
		{
			 // Count+1 candidates for Count pages means at least one number is always free, so the
			 // throw below cannot be reached. For example, with pages captioned with the prefix
			 // and 1 and 2, the candidate 3 is returned.
			 for (int nId = 1; nId <= Count + 1; nId +=1)
			{
				string proposedCaption = string.Format(
					"{0} {1}", Locale.GetString("דף"), nId);
				bool collision = false;

				foreach (MziPage page in this)
				{
					// The comparison ignores case, so a caption differing only in letter case
					// still counts as taken.
					if (string.Compare(page.Caption, proposedCaption, true) == 0)
					{
						collision = true;
						break;
					}
				}

				if (!collision)
					return proposedCaption;
			}

			throw new AceException("Internal error: code should not reach this point");
		}

	}	// public class MziPageCollection : AceCollectionWithEvents<MziPage>
}
