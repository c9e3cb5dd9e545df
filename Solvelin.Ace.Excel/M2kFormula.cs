/*
 * Translates M2k, Trade1 and terminal DDE or RTD formulas into ACE(item,field) calls.
 * ReplaceFormula scans a formula left to right, trying in turn a DDE link, an mv or ms call, an
 * supd, mvlast or mconn call, and an rtd call; each match appends the text before it plus its
 * replacement, and scanning resumes after the match. Field names go through GetAceField4Formula
 * and GetAceField, which look them up in three static tables loaded once, on first construction,
 * from files in the current directory. Cell references standing in for a field name are recorded
 * on the CellInfo being processed instead of being translated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.XPath;

namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// One DDE link; Id is the relationship id of its external link part, or null when the link was
    /// parsed from a formula.
    /// </summary>
    public class DdeInfo
    {
        public string Id, Service, Topic;
        public DdeInfo(string service, string topic, string id)
        {
            Service = service;
            Topic = topic;
            Id = id;
        }
    }

    /// <summary>
    /// A cell being converted; ReplaceFormula rewrites Formula in place and GetAceField4Formula
    /// fills RefToM2kField with the cell references it meets.
    /// </summary>
    public class CellInfo
    {
        public string Reference, Formula, CellType;
        public List<String> RefToM2kField;

        public CellInfo(string cellReferance, string formula, string cellType)
        {
            Formula = formula;
            CellType = cellType;
            Reference = cellReferance;
        }
    }

    /// <summary>
    /// Mapped Ace field name; DivBy100 means a /100 following the field in a formula is dropped.
    /// </summary>
    public class AFieldInfo
    {
        public string Name;
        public bool DivBy100;
    }

    public class M2kFormula
    {
        /// <summary>
        /// Prefixed to supd, mvlast and mconn calls to disable them.
        /// </summary>
        const string NOT_IN_USE = "NOT_IN_USE_";
        const string ConstToRemove = "המתן מיבא נתונים";

        /// <summary>
        /// Shared by all instances; only m_FldM2k2Ace is tested for null, so the other two are
        /// built together with it.
        /// </summary>
        static Dictionary<string, AFieldInfo> m_FldM2k2Ace;
        static Dictionary<string, AFieldInfo> m_FldT12Ace;
        static Dictionary<string, AFieldInfo> m_FldTerminal2Ace;

        /// <summary>
        /// Patterns are built on first use and kept per instance; the DDE pattern depends on
        /// m_Is2007, which is fixed at construction.
        /// </summary>
        Regex m_RegexDde;
        Regex m_RegexHot, m_RegexHotToDel;
        Regex m_RegexRtd;

        SortedList<int, DdeInfo> m_DdeInfo;
        bool m_Is2007;
        ExcelFileType m_Type;
        /// <summary>
        /// The cell of the current ReplaceFormula call, to which GetAceField4Formula adds
        /// references.
        /// </summary>
        CellInfo m_CurrCell;

        public M2kFormula(bool is2007, SortedList<int, DdeInfo> DdeLinks, ExcelFileType type)
        {
            m_Is2007 = is2007;
            m_Type = type;
            m_DdeInfo = DdeLinks;
            if (m_FldM2k2Ace == null)
            {
                m_FldM2k2Ace = new Dictionary<string, AFieldInfo>();
                string fldPath = Environment.CurrentDirectory;
                // The m2k table is filled from two files, the xml first and the dat second.
                ReadIni.FromXmlFile(Path.Combine(fldPath, "m2k2acef.xml"), m_FldM2k2Ace);
                ReadIni.FromDdeFile(Path.Combine(fldPath, "m2kdde2mf.dat"), m_FldM2k2Ace);
                m_FldT12Ace = new Dictionary<string, AFieldInfo>();
                ReadIni.FromXmlFile(Path.Combine(fldPath, "t12acef.xml"), m_FldT12Ace);
                m_FldTerminal2Ace = new Dictionary<string, AFieldInfo>();
                ReadIni.FromXmlFile(Path.Combine(fldPath, "term2acef.xml"), m_FldTerminal2Ace);
            }
        }

        /// <summary>
        /// m2k Dde link/rtd field or reference cell to Ace field translator
        /// </summary>
        /// <param name="field">Field name or cell reference</param>
        /// <returns>ret AFieldInfo (is not null) or null if Field is reference cell</returns>
        public AFieldInfo GetAceField(ref string field)
        {
            // Keys are compared in lowercase, so lookup ignores case; the tables are tried in the
            // order m2k, Trade1, terminal, and the first hit wins.
            string f = field.ToLower();
            AFieldInfo fieldInfo;
            if (!m_FldM2k2Ace.TryGetValue(f, out fieldInfo) &&
                !m_FldT12Ace.TryGetValue(f, out fieldInfo) &&
                !m_FldTerminal2Ace.TryGetValue(f, out fieldInfo))
            {
                Lanralin.Logger.WriteInfo("Bad ini files: no Ace name to field " + f);
                return null;
            }
            field = fieldInfo.Name;
            // An all-digit mapped name is only logged; the info is still returned and field keeps
            // the digits.
            if (Regex.IsMatch(field, @"^\d+$"))
            {
                Lanralin.Logger.WriteInfo("Bad ini files: no Ace name to field " + field);
            }
            return fieldInfo;
        }

        /// <summary>
        /// m2k Dde to ace field or reference cell translator - to  replace m2k field to ace field or to add reference cell to list
        /// </summary>
        /// <param name="field">Field name or cell reference</param>
        /// <returns>ret AFieldInfo or null if Field is reference cell or if no match to this field</returns>
        public AFieldInfo GetAceField4Formula(ref string field)
        {
            // A plain cell reference such as "$C$12" is stored as "C12", left in the formula
            // unchanged, and null is returned.
            Match mch = Regex.Match(field, @"^\s*\$*([A-Za-z]+)\$*(\d+)\s*$");
            if (mch.Success)
            {
                if (m_CurrCell.RefToM2kField == null)
                    m_CurrCell.RefToM2kField = new List<string>();
                m_CurrCell.RefToM2kField.Add(mch.Groups[1].Value + mch.Groups[2].Value);
                return null;
            }
            field = field + (Lanralin.rx)@"^\s*""(.*)""" / "$1";
            var af = GetAceField(ref field);
            // The result is quoted whether or not a mapping was found, so an unknown field stays
            // in the formula as a quoted string.
            field = String.Format("\"{0}\"", field);
            return af;
        }

        /// <summary>
        /// Returns true with the new formula in cellInfo.Formula, or null there when the formula is
        /// to be removed; false with err null when nothing changed; false with err set on failure,
        /// including any exception.
        /// </summary>
        public bool ReplaceFormula(CellInfo cellInfo, out string err)
        {
            try
            {
                err = null;
                m_CurrCell = cellInfo;
                string after = m_CurrCell.Formula;
                StringBuilder m2kFormula = new StringBuilder();
                // Each pass consumes one match; when no pattern matches, the loop stops and the
                // rest is appended as is.
                while (after != string.Empty)
                {
                    if (m_RegexDde == null)
                    {
                        if (m_Is2007)
                        {
                            // In Open XML files a DDE reference is written as [n]! and n is looked
                            // up as a key in the link list, e.g. "[2]!'last 1234'".
                            m_RegexDde = new Regex(@"\[(\d+)\]!", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            m_RegexDde = new Regex(@"(soltavel|mivzak)\|(\w+)\!", RegexOptions.IgnoreCase);
                        }
                    }
                    Match mch = m_RegexDde.Match(after);
                    if (mch.Success)
                    {
                        DdeInfo ddeInfo = null;
                        if (m_Is2007)
                        {
                            var indx = int.Parse(mch.Groups[1].Value);
                            // A missing key, or a null entry for an element that was not an M2k or
                            // Trade1 link, fails the whole formula.
                            if (m_DdeInfo == null || !m_DdeInfo.TryGetValue(indx, out ddeInfo) || ddeInfo == null)
                            {
                                err = "Dde links not exists: " + after;
                                return false;
                            }
                        }
                        else
                        {
                            ddeInfo = new DdeInfo(mch.Groups[1].Value, mch.Groups[2].Value, null);
                        }
                        // remove global links
                        if (Regex.IsMatch(ddeInfo.Topic, @"(global|upds_no)", RegexOptions.IgnoreCase))
                        {
                            cellInfo.Formula = null;
                            return true;
                        }

                        // $` is the text before the match and $' the text after, so the formula is
                        // rebuilt piece by piece.
                        m2kFormula.Append(mch.Result("$`"));
                        string r = mch.Result("$'");
                        string convert;
                        if (!ConvertDdeExpression(ref r, ddeInfo, out convert))
                        {
                            err = convert;
                            return false;
                        }
                        m2kFormula.Append(convert);
                        after = r;
                        continue;
                    }
                    if (m_RegexHot == null)
                    {
                        m_RegexHot = new Regex(@"(mv|ms)\([^,]*,(?<item>[^,]+),(?<field>[^,]+),[^,]*\)", RegexOptions.IgnoreCase);
                    }
                    mch = m_RegexHot.Match(after);
                    if (mch.Success)
                    {
                        var item = mch.Groups["item"].Value;
                        var field = mch.Groups["field"].Value;

                        m2kFormula.Append(mch.Result("$`"));
                        if (!String.IsNullOrEmpty(field))
                        {
                            var fieldInfo = GetAceField4Formula(ref field);
                            // e.g. mv(a,1234,last,b) becomes ACE(1234,"X"), X being what
                            // GetAceField4Formula makes of last.
                            m2kFormula.AppendFormat("ACE({0},{1})", item, field);
                            after = mch.Result("$'");
                            if (fieldInfo != null && fieldInfo.DivBy100)
                                after = Regex.Replace(after, @"^(\)?)/100(\.0+)?", "$1");
                        }
                        continue;
                    }
                    if (m_RegexHotToDel == null)
                    {
                        // The .+ is greedy, so the match runs to the last closing parenthesis in
                        // the rest.
                        m_RegexHotToDel = new Regex(@"(supd|mvlast|mconn)\(.+\)", RegexOptions.IgnoreCase);
                    }
                    mch = m_RegexHotToDel.Match(after);
                    if (mch.Success)
                    {
                        m2kFormula.Append(mch.Result("$`"));
                        m2kFormula.Append(NOT_IN_USE);
                        // The disabled call goes into the output, not back into after, so it is
                        // not matched again.
                        m2kFormula.Append(mch.Groups[0].Value);
                        after = mch.Result("$'");
                        continue;
                    }
                    if (m_RegexRtd == null)
                    {
                        // Group 2 is the server argument, group 3 the entity, and group 4
                        // everything up to the first closing parenthesis.
                        m_RegexRtd = new Regex("rtd\\s*\\(\\s*[\"'](gto|terminal)[\"'],([^,]*),([^,]*),(.*?)\\)", RegexOptions.IgnoreCase);
                    }
                    mch = m_RegexRtd.Match(after);
                    if (!mch.Success)
                        break;
                    var server = mch.Groups[2].Value;
                    var topic1 = mch.Groups[3].Value;
                    var topic2 = mch.Groups[4].Value;
                    m2kFormula.Append(mch.Result("$`"));
                    var r1 = mch.Result("$'");
                    m2kFormula.Append(ConvertRtd(server, topic1, topic2));
                    after = r1;
                }
                if (after != string.Empty)
                {
                    m2kFormula.Append(after);
                }
                after = m2kFormula.ToString();
                // non needed brackets
                after = Regex.Replace(after, @"^\(((?>[^()]+|\((?<d>)|\)(?<-d>))+(?(d)(?!)))\)$", "$1");
                // check if unchanged formula
                if (cellInfo.Formula.Equals(after))
                    return false;
                // remove from not changed
                if (after == string.Empty)
                    after = null;
                cellInfo.Formula = after;
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        private string ConvertRtd(string server, string topic1, string topic2)
        {
            var entityAce = topic1;
            if (entityAce == (Lanralin.rx_i)@"^\s*""?ta\.tase\.(\d+)""?$")
                entityAce = Lanralin.rx.D1;
            string doubleName = topic2;
            // The field is translated only for its quoted form; the DivBy100 flag is not applied
            // to rtd calls.
            GetAceField4Formula(ref doubleName);
            return String.Format("ACE({0},{1})", entityAce, doubleName);
        }

        /// <summary>
        /// dde link - m2k to ace field or reference cell translator - to  replace m2k field to ace field or to add reference cell to list
        /// </summary>
        /// <param name="after">Rest of the formula after the dde link; on return the rest after the dde expression</param>
        /// <param name="ddeInfo">The dde link</param>
        /// <param name="ret">The converted part of formula or the error text</param>
        /// <returns>true if the dde expression was converted</returns>
        private bool ConvertDdeExpression(ref string after, DdeInfo ddeInfo, out string ret)
        {
            // The prefix is removed anywhere in the rest, not only at its start.
            after = after.Replace("_xlbgnm.", "");
            // Two spellings are accepted: quoted "'last 1234'" and unquoted "last1234". In the
            // unquoted form the field must end in a letter, so "ab12c34" splits into field "ab12c"
            // and item "34".
            Match mch = Regex.Match(after, @"^'(?<field>[\w_]+)\s+(?<item>\d+)'");
            if (!mch.Success)
            {
                mch = Regex.Match(after, @"^(?<field>[\w_]*[a-zA-Z])(?<item>\d+)");
                if (!mch.Success)
                {
                    ret = "Unknown dde expression in " + after;
                    return false;
                }
            }
            string item = mch.Groups["item"].Value;
            string field = mch.Groups["field"].Value;
            // after now holds only what follows the expression, and ReplaceFormula keeps scanning
            // it.
            after = mch.Result("$'");
            if (string.IsNullOrEmpty(item) || string.IsNullOrEmpty(field))
            {
                ret = "Unknown dde - bad item or field in [{0}] " + after;
                return false;
            }
            var fieldInfo = GetAceField4Formula(ref field);
            if (fieldInfo != null && fieldInfo.DivBy100)
            {
                after = Regex.Replace(after, @"^(\)?)/100(\.0+)?", "$1");
            }
            ret = String.Format("ACE({0},{1})", item, field);
            return true;
        }

    }
}
