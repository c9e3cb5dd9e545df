/*
 * Loads field definitions (DPField) from a text fields file or from XML and indexes each one two
 * ways: by its DB field name and by the report section it belongs to. Text loading reads the file
 * in the Hebrew OEM code page, skips blank and "//" lines, and passes each other line through
 * Hebrew.L2P before DPField parses it. SaveToXmlFile writes only the by-name collection, as Field
 * elements under a Fields root, which is the shape LoadFromXml reads back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelvaTia;
using FensaVio;
using System.Xml;
using System.Data.SqlClient;
using System.IO;


namespace Lanralin.Core
{
    class FldFile
    {
        Dictionary<string, DPField> m_Fields = new Dictionary<string, DPField>();
        /// <summary>
        /// Neither load method resets this index, so a second load adds its fields to the section
        /// lists left by the first.
        /// </summary>
        ReportSectionDPFieldDictionary m_ReportSecionFields = new ReportSectionDPFieldDictionary();
        public FldFile()
        {
        }

        public void LoadFromTxtFile(string saFieldsFileName,
            bool calculateCaptions)
        {
            StreamReader sr = new StreamReader(saFieldsFileName, Encoding.GetEncoding(Hebrew.OemCodePage));
            m_Fields = new Dictionary<string, DPField>();
            while (!sr.EndOfStream)
            {
                string line = Hebrew.L2P(sr.ReadLine(), false);
                if (line.Trim().StartsWith("//") || line.Trim().Length == 0)
                {
                    continue;
                }
                DPField f = new DPField();
                f.LoadFromTxtFileLine(line, calculateCaptions);
                // A repeated DB field name makes Add throw, and the repeated field is never added
                // to its section list.
                m_Fields.Add(f.DBField, f);
                ReportSection repSect = SaConvert.StringReportSection(f.Section);
                DPFieldList repSectFields;
                // A section's list is created the first time a field for that section appears, so
                // sections with no fields have no entry.
                if (!m_ReportSecionFields.TryGetValue(repSect, out repSectFields))
                {
                    repSectFields = new DPFieldList();
                    m_ReportSecionFields.Add(repSect, repSectFields);
                }
                repSectFields.Add(f);
            }
            sr.Close();
        }

        public void SaveToXmlFile(string xmlFileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            doc.AppendChild(dec);
            XmlElement docEl = doc.CreateElement("Fields");

            foreach (DPField f in m_Fields.Values)
            {
                XmlElement el = f.GetXmlElement(doc);
                docEl.AppendChild(el);
            }
            // The root is attached after the declaration, so the saved document lists the
            // declaration first.
            doc.AppendChild(docEl);
            doc.Save(xmlFileName);
        }
        public void LoadFromXml(string fileName)
        {
            m_Fields = new Dictionary<string,DPField>();
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement rootEl = doc.DocumentElement;
            XmlNodeList fieldNodes = rootEl.SelectNodes("Field");

            foreach (XmlNode node in fieldNodes)
            {
                DPField f = new DPField();
                // Nodes are cast to XmlElement, and only direct Field children of the root are
                // read.
                f.LoadFromElement((XmlElement) node);
                m_Fields.Add(f.DBField, f);
                ReportSection repSect = SaConvert.StringReportSection(f.Section);
                DPFieldList repSectFields;
                if (!m_ReportSecionFields.TryGetValue(repSect, out repSectFields))
                {
                    repSectFields = new DPFieldList();
                    m_ReportSecionFields.Add(repSect, repSectFields);
                }
                repSectFields.Add(f);
            }

        }
        public Dictionary<string, DPField> Fields
        {
            get
            {
                return m_Fields;
            }
        }
        public ReportSectionDPFieldDictionary ReportSecionFields
        {
            get
            {
                return m_ReportSecionFields;
            }
        }

    }
    public class DPFieldList:List<DPField>
    {
    }
    public class ReportSectionDPFieldDictionary : Dictionary<ReportSection, DPFieldList>
    {
        /// <summary>
        /// Returns null rather than throwing when no field was loaded for the section.
        /// </summary>
        public DPFieldList GetSectionFields(ReportSection section)
        {
            DPFieldList l;
            if(TryGetValue(section,out l))
            {
                return l;
            }
            return null;
        }
    }
}
