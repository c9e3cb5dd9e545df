/*
 * Reads a hierarchical field list, groups its FieldView entries by report kind and report section,
 * and can write that grouping to XML and read it back. LoadFromFldFile walks the text file line by
 * line. A bracketed header selects the current kinds and section, and each following field line is
 * parsed into one FieldView and appended to the list of every selected kind. The result lives in
 * m_Reports, a dictionary of dictionaries of lists, which the getters read and SaveToXmlFile
 * serializes as nested Reports, ReportKind, ReportSection and FieldView elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Creates a List of FieldViews as stored in "std.fld" aka Hierarchical Field List 
    /// </summary>
    public class ListOfFields : List<FieldView> { }

    /// <summary>
    /// Maps each section to its ordered field list, and ReportKindDictionary below maps each kind
    /// to one of these.
    /// </summary>
    class ReportSectionDictionary : Dictionary<ReportSection, ListOfFields> { }
    class ReportKindDictionary : Dictionary<ReportKind, ReportSectionDictionary> { }

    public class FldHierFile
    {
        /// <summary>
        /// Both load methods fill this field; LoadFromFldFile(string) adds to the existing content,
        /// while LoadFromXml replaces it.
        /// </summary>
        private ReportKindDictionary m_Reports = new ReportKindDictionary(); 

        public FldHierFile()
        {
        }

        internal void LoadFromFldFile()
        {
            // This is a relative path, so it is resolved against the process's current directory.
            LoadFromFldFile("std.fld"); // This always reads all the reports and report sections defined in "std.fld"
        }

        public void LoadFromFldFile(string fileName)
        {
            StreamReader sReader;
            // This header state carries across lines. Until the first header the kind list is
            // empty, so field lines before it are parsed but stored nowhere.
            ReportSection curReportSection = ReportSection.Undefined; // definition of a Type and instance
            List<ReportKind> curReportKind = new List<ReportKind>(); // definition of a Type and instance

            // read lines of fld file
            sReader = new StreamReader(fileName, System.Text.Encoding.GetEncoding(Hebrew.OemCodePage));
            while (!sReader.EndOfStream)
            {
                // Lines are trimmed before the remark and header checks, so leading spaces do not
                // hide a $, # or [ at the start.
                string line = Hebrew.P2L(sReader.ReadLine().Trim(), false);
                if (IsRemark(line) == false)
                {
                    if (StartingNewReportSection(line) == true)
                    {
                        Regex lineParser;
                        // A header has the form "[KindText : SectionText]": group 1 is the report
                        // kind text and group 2 the section name, and neither may contain spaces.
                        // A line that starts with [ but does not match throws.
                        lineParser = new Regex(@"^\s*\[\s*(\S+)\s*:\s*(\S+)\s*\]\s*$");
                        Match RepLine = lineParser.Match(Hebrew.L2P(line, false));
                        if (RepLine.Success == true)
                        {
                            curReportSection = SaConvert.ToReportSection(Hebrew.P2L(RepLine.Groups[2].Captures[0].Value));
                            // One header can name several report kinds, and every kind in the list
                            // gets the same section. An Undefined kind or section stops the load
                            // with an exception.
                            curReportKind = SaConvert.ToReportKind(RepLine.Groups[1].Captures[0].Value);
                            foreach (ReportKind curReportKindItem in curReportKind)
                            {
                                if (curReportSection == ReportSection.Undefined || curReportKindItem == ReportKind.Undefined)
                                {
                                    throw new Exception("error: The Fld file is badly formatted.");
                                }

                                // create appropriate collections if it does not already exist 
                                // The structure of ReportKindDict is a top level Dictionary with ReportKind Keys and with ReportSectionDictionary Values 
                                if (m_Reports.ContainsKey(curReportKindItem) == false)
                                {
                                    m_Reports.Add(curReportKindItem, new ReportSectionDictionary());
                                }

                                // A repeated header reuses the existing list, so its field lines
                                // are appended after the earlier ones instead of replacing them.
                                if (m_Reports[curReportKindItem].ContainsKey(curReportSection) == false)
                                {
                                    m_Reports[curReportKindItem].Add(curReportSection, new ListOfFields());
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("error: The fld file is badly formatted. See the line: {0}", line));
                        }
                    }
                    else
                    {
                        // One FieldView instance is added to the list of each current kind, so the
                        // lists share it and a change through FieldName shows in all of them. A
                        // badly formatted line throws from the FieldView constructor.
                        FieldView fldView = new FieldView(line); //line is a FieldView in string (iow that's how this reads fld files) 

                        foreach (ReportKind curReportKindItem in curReportKind)
                        {
                            // [ReportKind][ReportSection]- ==> ListOfFields::m_Reports is a three level parent Dictionary 
                            // With 1 Dictionary from ReportKind -> ReportSectionDictionary + Dict from ReportSection -> ListOfFields +  a List from Fields

                            m_Reports[curReportKindItem][curReportSection].Add(fldView); 
                        }
                    }
                }
            }

            sReader.Close();
        }

        // **********************************************************
        // We can have remakrs in a fld file, eg.:
        // # rep - Representatives.fld
        // $ maslulim
        // **********************************************************
        private bool IsRemark(string line)
        {
            // Only empty lines and lines starting with $ or # count as remarks; every other line
            // is treated as a header or a field line.
            if (line.Length < 1 || line.StartsWith("$") || line.StartsWith("#"))
                return true;

            return false;
        }

        private bool StartingNewReportSection(string line)
        {
            if (line.StartsWith("["))
                return true;

            return false;
        }

        public ListOfFields GetReportSectionFields(ReportKind repKind, ReportSection repSection)
        {
            // Returns the stored list itself rather than a copy. An unknown kind or section throws
            // KeyNotFoundException.
            return m_Reports[repKind][repSection];
        }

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
            XmlElement repsRootElm, repKindRootElm;
            repsRootElm = doc.CreateElement("Reports");

            // Elements follow the dictionaries' enumeration order, and each FieldView keeps its
            // position within its section list.
            foreach (ReportKind repKind in m_Reports.Keys)
            {
                repKindRootElm = doc.CreateElement("ReportKind");
                repKindRootElm.SetAttribute("Name", repKind.ToString());
                foreach (ReportSection repSection in m_Reports[repKind].Keys)
                {
                    XmlElement repSectionElement;
                    repSectionElement = doc.CreateElement("ReportSection");
                    repSectionElement.SetAttribute("Name", repSection.ToString());

                    foreach (FieldView fldView in GetReportSectionFields(repKind, repSection))
                    {
                        repSectionElement.AppendChild(fldView.GetXmlElement(doc));
                    }

                    repKindRootElm.AppendChild(repSectionElement);
                }

                repsRootElm.AppendChild(repKindRootElm);
            }

            // Append the root node to the document
            doc.AppendChild(repsRootElm);

            // Save the xml file
            doc.Save(xmlFileName);
        }

        public void LoadFromXml(string xmlFileName)
        {
            m_Reports = new ReportKindDictionary();
            
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFileName);

            // Only direct children are read at each level: ReportKind under the root,
            // ReportSection under each kind, and FieldView under each section.
            XmlNodeList repsElement = doc.DocumentElement.SelectNodes("ReportKind");

            foreach (XmlNode repKindNode in repsElement)
            {
                // Kind and section names must be enum names, as written by ToString in
                // SaveToXmlFile, or else Enum.Parse throws.
                ReportKind repKind = (ReportKind)Enum.Parse(typeof(ReportKind), repKindNode.Attributes["Name"].Value);
                XmlNodeList repSectionNodes = repKindNode.SelectNodes("ReportSection");

                foreach (XmlNode repSectionNode in repSectionNodes)
                {
                    ReportSection repSection = (ReportSection)Enum.Parse(typeof(ReportSection), repSectionNode.Attributes["Name"].Value);
                    XmlNodeList fieldViewNodes = repSectionNode.SelectNodes("FieldView");

                    foreach (XmlNode fieldViewNode in fieldViewNodes)
                    {
                        FieldView fldView = new FieldView((XmlElement)fieldViewNode);

                        // Entries are created only when a FieldView is found. A section or kind
                        // element with no FieldView children is therefore not recreated, and
                        // GetAvailableReportSections will not list it.
                        if (m_Reports.ContainsKey(repKind) == false)
                        {
                            m_Reports.Add(repKind, new ReportSectionDictionary());
                        }

                        if (m_Reports[repKind].ContainsKey(repSection) == false)
                        {
                            m_Reports[repKind].Add(repSection, new ListOfFields());
                        }

                        m_Reports[repKind][repSection].Add(fldView);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list holding the section keys of one kind, so changing the list does not
        /// affect m_Reports. A kind that was never loaded throws KeyNotFoundException.
        /// </summary>
        public List<ReportSection> GetAvailableReportSections(ReportKind repKind)
        {
            List<ReportSection> repSections = new List<ReportSection>();
            foreach (ReportSection repSection in m_Reports[repKind].Keys)
            {
                repSections.Add(repSection);
            }
            return repSections;
        }
    }
}
