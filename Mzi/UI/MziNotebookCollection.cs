/*
 * A saveable collection of notebook windows that also tracks the main notebook in a static field:
 * when loading from XML, the first child element is read into the application's existing bar
 * notebook instead of a new window. It can also drop windows that no longer belong to any zone,
 * and build a collection of a zone's windows on a given screen.
 */
using System.Xml;
using System.Windows.Forms;
using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;



namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MziNotebookCollection saveable collection object
	/// </summary>
	[Solvelin.Ace.AceObjectImageAttribute("Solvelin.Ace.UI.Resources.windows.png;Mzi")]
	[SaveAsElement]
	public class MziNotebookCollection : AceCollectionWithEvents<MziNotebook>
	{
		// helper
		public void CleanOrphans()
		{
			// Iterates over a snapshot copy because Remove changes the collection during the loop;
			// each window with no zones is removed and then disposed.
			MziNotebook[] wins = new MziNotebook[Count];
			CopyTo(wins, 0);
			foreach (MziNotebook win in wins)
			{
				if (win.Zones.Count == 0)
				{
					Remove(win);
					win.Dispose();
				}
			}
		}

		// the zone's windows on the given screen that hold pages
		public static MziNotebookCollection GetWindows(int screenId, MziZone zone)
		{
			MziNotebookCollection windows = new MziNotebookCollection();
			if (zone == null)
				return windows;

			if (zone.WindowViewCollection == null || zone.WindowViewCollection.Count == 0)
				return windows;

			foreach (MziNotebookView view in zone.WindowViewCollection)
			{
				// A notebook is included only if it sits on the requested screen and holds at
				// least one page view, so empty notebooks are skipped.
				if (screenId == Window.GetScreenId(view.MziNotebook) &&
					view.MziNotebook.PageViewCollection.Count > 0)
				{
					windows.Add(view.MziNotebook);
				}
			}

			return windows;
		}

		// helper
		private static MziNotebook m_MainNotebook;
		internal static MziNotebook MainNotebook
		{
			get { return m_MainNotebook; }
			set { m_MainNotebook = value; }
		}

		public override void LoadFromElement(System.Xml.XmlElement xmlElement)
		{
			foreach(XmlNode node in xmlElement.ChildNodes)
			{
				MziNotebook win = null;

				// first window is the main notebook
				if (m_MainNotebook == null)
				{
					// Because m_MainNotebook is static, only the first load reuses the AceBar;
					// later nodes and later loads get a new MziNotebook. If AceBar is not a
					// MziNotebook the cast gives null, a new notebook is created, and the next
					// node tries the AceBar again.
					m_MainNotebook = MziGui.Application.AceBar as MziNotebook;
					win = m_MainNotebook;
				}

				if (win == null)
					win = new MziNotebook();

				win.LoadFromElement(node as XmlElement);
				Add(win);
			}
		}

		// type
		public override string ToString()
		{
			return Locale.GetString("דפדפות");
		}

		// may not have id - e.g. zone's windows collection
		public override string Id
		{
			get
			{
				return string.Empty;
			}
		}

	}
}
