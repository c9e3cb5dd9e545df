using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Reads *.fld files that include database field name definitions 
    /// such as whether an Area is Digitized or not or ShortCaption and LongCaption of the Fields
    /// </summary>
    class FldFile
    {
        /// <summary>
        /// Keyed by DBField, so every field name must be unique within a file.
        /// </summary>
        private Dictionary<string, DPField> m_Fields = new Dictionary<string, DPField>();

        public FldFile()
        {
        }

        // **********************************************************
        // read from a file
        // **********************************************************
        public void LoadFromTxtFile(string saFieldsFileName, bool calculateCaptions)
        {
            // reads lines of text in global.fld
            StreamReader streamReader = new StreamReader(saFieldsFileName, System.Text.Encoding.GetEncoding(Hebrew.OemCodePage));
            // Reloading replaces the dictionary, dropping fields from any earlier load.
            m_Fields = new Dictionary<string, DPField>();

            while (!streamReader.EndOfStream)
            {
                // Lines are converted with Hebrew.L2P after decoding in the OEM Hebrew code page,
                // before any parsing.
                string line = Hebrew.L2P(streamReader.ReadLine(), false);

                // Dump to DPField the contents of global.fld
                if (line.Trim().StartsWith("//") == false && line.Trim().Length > 0)
                {
                    DPField newField = new DPField();

                    newField.LoadFromTxtFileLine(line, calculateCaptions);
                    // Add throws on a repeated DBField, which aborts the load and skips the Close
                    // below, leaving the file open.
                    m_Fields.Add(newField.DBField, newField);
                }
            }
            streamReader.Close();
        }

        // **********************************************************
        // save to xml file
        // **********************************************************
        public void SaveToXmlFile(string xmlFileName)
        {
            //****************************
            // Preparing an xml document
            //****************************
            XmlDocument doc = new XmlDocument();

            // Create a new Elements and add them to the document
            XmlDeclaration declaration;
            declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            doc.AppendChild(declaration);

            // Create the root element
            XmlElement rootElm;
            rootElm = doc.CreateElement("Fields");

            // Element order follows dictionary enumeration, not the order of lines in the source
            // file.
            foreach (DPField field in m_Fields.Values)
            {
                XmlElement fldElement;
                fldElement = field.GetXmlElement(doc);
                rootElm.AppendChild(fldElement);
            }
            // Append the root node to the document
            doc.AppendChild(rootElm);

            // Save the xml file
            doc.Save(xmlFileName);
        }

        // **********************************************************
        // load from an xml file
        // **********************************************************
        public void LoadFromXml(string fileName)
        {
            m_Fields = new Dictionary<string, DPField>();
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);

            XmlNodeList fieldNodeList;
            // Only direct "Field" children of the root are read; other elements are ignored.
            fieldNodeList = doc.DocumentElement.SelectNodes("Field");

            foreach (XmlNode fieldNode in fieldNodeList)
            {
                DPField field = new DPField();
                field.LoadFromElement((XmlElement)fieldNode);
                // A repeated DBField in the XML throws here, the same as in the text loader.
                m_Fields.Add(field.DBField, field);
            }
        }

        public Dictionary<string, DPField> Fields
        {
            get { return m_Fields; }
        }
    }
}
