/*
 * Turns Spread XML into worksheets and writes worksheets back out as Spread XML. Loading from a
 * file or a string goes through an XmlDocument into LoadSheetsFromDoc. LoadSheetsFromDoc
 * deserializes each Sheet/DataArea node into a DefaultSheetDataModel and wraps it in a Worksheet.
 * Load failures are logged and reported as a null result instead of being thrown. A full save over
 * an existing file is handed to UpadateExistsFile. Any other save is written to a ".tmp" file next
 * to the target and then moved or swapped into place.
 */
using System;
using System.Xml;
using System.Text;

using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;

using FensaVio;
using Lanralin.Data;

namespace Lanralin.SpreadSheet
{
	/// <summary>
	/// Spread library workbook implementation.
	/// </summary>
	public partial class WorkbookLoad
	{
		/// <summary>
		/// Load from File.
        /// </summary>
		public IWorksheet[] LoadSheetsFromFile(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, DTDs and external entities referenced by the document are not
			// fetched.
			doc.XmlResolver = null;
			try
			{
                doc.Load(fileName);
			}
			catch (Exception e)
			{
				AceLogger.WriteException(e, "Failed to load " + fileName);
				return null;
			}
            // Returns null when the document holds no sheets, just as it does for a parse failure.
            return LoadSheetsFromDoc(doc);
		}
        /// <summary>
        /// Load Sheets from xml document string.
        /// </summary>
		public IWorksheet[] LoadSheetsFromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml);
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e, "Failed to load form xml ");
                return null;
            }
            return LoadSheetsFromDoc(doc);
        }
        /// <summary>
        /// Load sheet from document.
        /// </summary>
        private IWorksheet[] LoadSheetsFromDoc(XmlDocument document)
        {
            try
            {
			    XmlNode sheetNode = document.SelectSingleNode("Spread/Data/Sheets");
			    if (sheetNode == null)
				    return null;
			    XmlNodeList nodeList = sheetNode.SelectNodes("Sheet/DataArea");
			    // A missing Sheets node and an empty one both yield null, so callers cannot tell
			    // them apart.
			    if (nodeList.Count == 0)
				    return null;
                // The array's runtime type is Worksheet[], so storing any other IWorksheet
                // implementation in it would throw ArrayTypeMismatchException.
                IWorksheet[] sheets = new Worksheet[nodeList.Count];
			    for (int i = 0; i < nodeList.Count; i++)
			    {
                    XmlNodeReader nreader = new XmlNodeReader(nodeList[i]);
                    // Moves the reader onto the DataArea element before the deserializer consumes
                    // it.
                    nreader.Read();
                    DefaultSheetDataModel dataModel = (DefaultSheetDataModel)FarPoint.Win.Serializer.CreateObjectInstanceAndDeserialize(nreader, typeof(DefaultSheetDataModel));
				    // Automatic calculation is switched off, leaving recalculation to explicit
				    // calls.
				    dataModel.AutoCalculation = false;
				    
				    if (dataModel == null)
				    {
					    throw new Exception("Bad or missing sheet model element?");
				    }

                    // Sheets keep document order, so sheets[i] comes from the i-th DataArea node.
                    sheets[i] = new Worksheet(dataModel);
                }
                return sheets;

            }
            catch (Exception e)        
            {
                // Reports the exception inside any reflection wrappers raised during
                // deserialization.
                AceLogger.WriteException(GetInnerException(e), "Failed to load FarPoint");
                return null;
            }

		}
		/// <summary>
		/// Save a sheet file on a given path.
		/// </summary>
		/// <param name="fileName">The file to save to.</param>
		public bool SaveSheetsToFile(string fileName,IWorksheet[] sheets, bool dataOnly)
        {
			// A data-only save never takes this branch; it always rewrites the whole file through
			// the temp path.
			if (System.IO.File.Exists(fileName) && !dataOnly)
			{
				return UpadateExistsFile(fileName, sheets);
			}
			
			try
			{
				// For example, "book.xml" is written first as "book.xml.tmp".
				string tempName = fileName + ".tmp";
				using (XmlTextWriter xw = new  XmlTextWriter(tempName, System.Text.Encoding.UTF8))
				{
					xw.Formatting = Formatting.Indented;
					xw.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
					// Write the root element 
					xw.WriteStartElement("Spread");
					xw.WriteStartElement("Data");
					xw.WriteElementString("EnableCrossSheetReference", "True");
					xw.WriteStartElement("Sheets");
					// Write the Sheets
					if (!CreateSheetsNode(xw, sheets))
					{
						// The partial temporary file is removed before returning; the target file
						// is left untouched.
						xw.Close();
						System.IO.File.Delete(tempName);
						return false;
					}
					
					// Closes Sheets, Data and Spread, in that order.
					xw.WriteEndElement();
					xw.WriteEndElement();
					xw.WriteEndElement();
				}
				// Replace swaps the new content over an existing target, and Move is used when no
				// target exists.
				if (System.IO.File.Exists(fileName))
					System.IO.File.Replace(tempName, fileName, null);
				else
					System.IO.File.Move(tempName, fileName);
				return true;
			}
			catch (Exception e)        
			{
				AceLogger.WriteException(GetInnerException(e) , "Failed to Save " + fileName);
				return false;
			}
		}
		/// <summary>
		/// Save the XML sheets part.
		/// </summary>
		/// <param name="xw"></param>
		private bool CreateSheetsNode(XmlTextWriter xw, IWorksheet[] sheets)
		{
			for (int i = 0; i < sheets.Length; i ++) 
			 {
				// Write the opening tag of each book
				xw.WriteStartElement("Sheet");
				// The Index attribute is the zero-based position in the sheets array.
				xw.WriteAttributeString("Index", i.ToString());
				xw.Flush();
    			// Save the data model 
				if (!FarPoint.Win.Serializer.SerializeData((sheets[i]as Worksheet).DataModel, "DataArea", xw)) {
					// The Sheet element is left open here, and the caller discards the temp file.
					return false;
				}
				xw.WriteEndElement();
				xw.Flush();
			}	
			return true;
		}

        /// <summary>
        /// Returns the innr most exception
        /// </summary>
        private Exception GetInnerException(Exception ex)                                                                                          
        {
            // Unwraps only chains of TargetInvocationException. For example, two such wrappers
            // around an XmlException return the XmlException.
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }
    }
}
