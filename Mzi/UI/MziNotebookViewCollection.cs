/*
 * A saveable collection of notebook views for one zone, whose owning zone is found lazily by
 * searching the application's zones for the one holding this exact collection. Saving writes only
 * views whose notebook has no details type, and loading strips any MaxMziNotebookView elements
 * before the base load.
 */
using System.Xml;


using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace;
using Infragistics.Win.UltraWinTabs;


namespace Solvelin.Ace.UI
{
	/// <summary>
	/// MziNotebookViewCollection saveable object
	/// </summary>
	[SaveAsElement]
	[Solvelin.Ace.AceObjectImageAttribute("Solvelin.Ace.UI.Resources.windows.png;Mzi")]
	public class MziNotebookViewCollection : AceCollectionWithEvents<MziNotebookView>
	{
		public override string ToString()
		{
			return Locale.GetString("דפדפות");
		}

		private MziZone m_MziZone;

		[GlobalizedDisplayName("אזור")]
		[GlobalizedCategory("Properties")]
		public MziZone MziZone
		{
			get
			{
				// The zone is cached once found; if no zone matches it stays null and the search
				// repeats on each access.
				if (m_MziZone == null)
				{
					MziZoneCollection zones = MziGui.Application.ZoneCollection;
					foreach (MziZone zone in zones)
					{
						if (zone.WindowViewCollection == this)
						{
							m_MziZone = zone;
							break;
						}
					}
				}

				return m_MziZone;
			}
		}


		public override string Id
		{
			get
			{
				return string.Empty;
			}
		}

		// save only the main (non-details) windows
		public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
		{
			// Without a zone the base save runs on all items; otherwise a temporary collection
			// receives the views that have a notebook with DetailsType None, and that collection
			// is saved instead.
			if (MziZone == null)
				return base.GetXmlElement(doc, saveableOption);

			MziNotebookViewCollection mainCollection = new MziNotebookViewCollection();
			foreach(MziNotebookView view in this)
			{
				if (view.MziNotebook == null)
					continue;

				if (view.MziNotebook.DetailsType == DetailsWindowType.None)
					mainCollection.Add(view);
			}
			return mainCollection.GetXmlElement(doc, saveableOption);
		}

		public override void LoadFromElement(System.Xml.XmlElement xmlElement)
		{
			XmlNodeList nodes = xmlElement.SelectNodes("Solvelin.Ace.UI.MaxMziNotebookView");
			if (nodes != null && nodes.Count > 0)
			{
				foreach (XmlNode node in nodes)
				{
					// don't load us, a keepmaximized sign will do this
					xmlElement.RemoveChild(node);
				}
			}
			base.LoadFromElement(xmlElement);
		}

	}
}
