/*
 * Builds, for each report kind and report section, an ordered list of FieldView entries that
 * describe a report's field tree. The lists are read from a .fld file (std.fld by default) or from
 * the XML that SaveToXmlFile writes. In the .fld file, a bracketed header selects one section and
 * one or more report kinds. Each field line after it becomes one FieldView, and that same instance
 * is added to the section list of every selected kind, until the next header. Lookups index the
 * nested dictionaries directly, so asking for a kind or section that was never loaded throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Lanralin.Core
{
    public class ListOfFields : List<FieldView>
    {
    }

    class ReportSectionDictionary : Dictionary<ReportSection, ListOfFields>
    {
    }
    class ReportKindDictionary : Dictionary<ReportKind, ReportSectionDictionary>
    {
    }

    public class FldHierFile
    {
        ReportKindDictionary m_Reports = new ReportKindDictionary();

        internal ReportKindDictionary Reports
        {
            get
            {
                return m_Reports;
            }
        }

        public FldHierFile()
        {
        }
        internal void LoadFromFldFile()
        {
            LoadFromFldFile("std.fld");
        }
        /// <summary>
        /// Unlike LoadFromXml, this does not clear m_Reports, so loading several .fld files merges
        /// their fields into the same lists.
        /// </summary>
        public void LoadFromFldFile(string fileName)
        {
            StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding(Hebrew.OemCodePage));
            ReportSection currReportSection = ReportSection.Undefined;
            // Starts empty, so field lines that come before the first header are parsed, and throw
            // if malformed, but are added nowhere.
            List<ReportKind> AddToReportKinds = new List<ReportKind>(); // the list of all report kinds we are currently adding fields to
            while (!sr.EndOfStream)
            {
                // Lines are trimmed and converted with Hebrew.P2L. The header regex runs on the
                // line converted back with L2P, and the captured section name is converted with
                // P2L again before it is mapped.
                string line = Hebrew.P2L(sr.ReadLine().Trim(), false);
                if (IsRemark(line))
                {
                    continue;
                }
                if (StartingNewReportSection(line))
                {
                    // Matches "[kinds:section]" where each part has no whitespace. For "[A:B]",
                    // group 1 is "A", which goes to ToReportKind, and group 2 is "B", which goes
                    // to ToReportSection.
                    string ptr = @"^\s*\[\s*(\S+)\s*:\s*(\S+)\s*\]\s*$";
                    Regex r = new Regex(ptr);
                    Match m = r.Match(Hebrew.L2P(line,false));
                    if (m.Success)
                    {
                        currReportSection =SaConvert.ToReportSection(Hebrew.P2L(m.Groups[2].Captures[0].Value));
                        AddToReportKinds = SaConvert.ToReportKind(m.Groups[1].Captures[0].Value);
                        foreach (ReportKind rk in AddToReportKinds)
                        {
                            // The check sits inside the loop, so an undefined section is only
                            // rejected when at least one kind was parsed. With no kinds, the
                            // following field lines go nowhere.
                            if (currReportSection == ReportSection.Undefined || rk == ReportKind.Undefined)
                            {
                                throw new Exception("error: The Fld file is badly formatted.");
                            }
                            if (!m_Reports.ContainsKey(rk))
                            {
                                m_Reports.Add(rk, new ReportSectionDictionary());
                            }
                            if (!m_Reports[rk].ContainsKey(currReportSection))
                            {
                                m_Reports[rk].Add(currReportSection, new ListOfFields());
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(String.Format("error: The fld file is badly formatted. See the line: {0}", line));
                    }
                }
                else
                {
                    // One instance is shared by every selected kind, so changing its FieldName
                    // later changes it for all of those kinds.
                    FieldView f = new FieldView(line);
                    foreach (ReportKind rk in AddToReportKinds)
                    {
                        m_Reports[rk][currReportSection].Add(f);
                    }
                }
            }
            sr.Close();
        }
        bool IsRemark(string line)
        {
            // A trimmed blank line has length 0 and is treated as a remark, as are lines starting
            // with "#" or the constants' dollar sign.
            if (line.Length < 1 || line.StartsWith(FensaVio.Constants.cDollarSign) || line.StartsWith("#"))
            {
                return true;
            }
            return false;
        }
        bool StartingNewReportSection(string line)
        {
            if (line.StartsWith(FensaVio.Constants.cLeftSquaredBracket))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a kind or section that was never loaded. The returned
        /// list is the stored one, so changes to it change this object.
        /// </summary>
        public ListOfFields GetReportSectionFields(ReportKind repKind, ReportSection repSection)
        {
            return m_Reports[repKind][repSection];
        }


        /// <summary>
        /// Writes Reports &gt; ReportKind(Name) &gt; ReportSection(Name) &gt; FieldView, using the
        /// enum names that LoadFromXml parses back.
        /// </summary>
        public void SaveToXmlFile(string xmlFileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            doc.AppendChild(dec);
            XmlElement docEl = doc.CreateElement("Reports");

            foreach (ReportKind rk in m_Reports.Keys)
            {
                XmlElement rkEl = doc.CreateElement("ReportKind");
                rkEl.SetAttribute("Name", rk.ToString());
                foreach (ReportSection rs in m_Reports[rk].Keys)
                {
                    XmlElement secEl = doc.CreateElement("ReportSection");
                    secEl.SetAttribute("Name", rs.ToString());
                    ListOfFields sectionFields = GetReportSectionFields(rk, rs);
                    foreach (FieldView f in sectionFields)
                    {
                        secEl.AppendChild(f.GetXmlElement(doc));
                    }
                    rkEl.AppendChild(secEl);
                }
                docEl.AppendChild(rkEl);
            }
            doc.AppendChild(docEl);
            doc.Save(xmlFileName);
        }
        /// <summary>
        /// Kinds and sections are only recreated when they contain at least one FieldView, so a
        /// section that was saved empty is gone after reloading.
        /// </summary>
        public void LoadFromXml(string xmlFileName)
        {
            m_Reports = new ReportKindDictionary();
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFileName);
            XmlElement rootEl = doc.DocumentElement;
            XmlNodeList rkNodes = rootEl.SelectNodes("ReportKind");
            foreach (XmlNode rknode in rkNodes)
            {
                // Enum.Parse needs an exact enum member name and throws otherwise. A missing Name
                // attribute throws as well.
                ReportKind rk = (ReportKind) Enum.Parse(typeof(ReportKind),rknode.Attributes["Name"].Value);
                XmlNodeList secNodes = rknode.SelectNodes("ReportSection");
                foreach (XmlNode secnode in secNodes)
                {
                    ReportSection rs = (ReportSection)Enum.Parse(typeof(ReportSection),secnode.Attributes["Name"].Value);
                    XmlNodeList fieldNodes= secnode.SelectNodes("FieldView");
                    foreach (XmlNode fNode in fieldNodes)
                    {
                        FieldView fv = new FieldView((XmlElement) fNode);
                        if (!m_Reports.ContainsKey(rk))
                        {
                            m_Reports.Add(rk, new ReportSectionDictionary());
                        }
                        if (!m_Reports[rk].ContainsKey(rs))
                        {
                            m_Reports[rk].Add(rs, new ListOfFields());
                        }
                        m_Reports[rk][rs].Add(fv);
                    }
                }
            }
        }
        /// <summary>
        /// Returns a new list, so the caller can change it without touching the stored sections. A
        /// kind that was never loaded throws KeyNotFoundException.
        /// </summary>
        public List<ReportSection> GetAvailableReportSections(ReportKind repKind)
        {
            List<ReportSection> res = new List<ReportSection>();
            foreach (ReportSection rs in m_Reports[repKind].Keys)
            {
                res.Add(rs);
            }
            return res;
        }
    }
}
