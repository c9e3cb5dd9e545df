using System;
using System.IO;
using System.Xml;

using FensaVio;

namespace Lanralin.SpreadSheet
{
	public partial class WorkbookLoad
	{
		/// <summary>
		/// Saves the sheets into an existing file: the DataArea of each Sheet, in the order they
		/// load, is replaced (a sheet the file lacks is added); everything else stays as it is.
		/// </summary>
		private bool UpadateExistsFile(string fileName, IWorksheet[] sheets)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(fileName);
				XmlNode sheetsNode = doc.SelectSingleNode("Spread/Data/Sheets");
				XmlNodeList sheetNodes = sheetsNode == null ? null : sheetsNode.SelectNodes("Sheet");
				if (sheetsNode == null)
				{
					AceLogger.WriteError("Failed to save {0}: no Spread/Data/Sheets", fileName);
					return false;
				}
				for (int i = 0; i < sheets.Length; i++)
				{
					StringWriter sw = new StringWriter();
					using (XmlTextWriter xw = new XmlTextWriter(sw))
					{
						if (!FarPoint.Win.Serializer.SerializeData((sheets[i] as Worksheet).DataModel, "DataArea", xw))
							return false;
					}
					XmlDocument area = new XmlDocument();
					area.LoadXml(sw.ToString());

					XmlElement sheet = i < sheetNodes.Count ? (XmlElement)sheetNodes[i] : null;
					if (sheet == null)
					{
						sheet = doc.CreateElement("Sheet");
						sheet.SetAttribute("Index", i.ToString());
						sheetsNode.AppendChild(sheet);
					}
					XmlNode oldArea = sheet.SelectSingleNode("DataArea");
					XmlNode newArea = doc.ImportNode(area.DocumentElement, true);
					if (oldArea == null)
						sheet.AppendChild(newArea);
					else
						sheet.ReplaceChild(newArea, oldArea);
				}
				doc.Save(fileName);
				return true;
			}
			catch (Exception e)
			{
				AceLogger.WriteException(GetInnerException(e), "Failed to Save " + fileName);
				return false;
			}
		}
	}
}
