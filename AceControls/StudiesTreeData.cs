using Solvelin.Ace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;

using Lanralin;
using Lanralin.Core;
using Easychart.Finance;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Study info
    /// </summary>
    [DebuggerDisplay("Study = {StudyType}")]
    public class StudyInfo : ICloneable
    {
        /// <summary>
        /// Gets or sets the name of the study.
        /// </summary>
        /// <value>The name of the study.</value>
        public string StudyName { get; set; }

        /// <summary>
        /// Gets or sets the type of the study.
        /// </summary>
        /// <value>The type of the study.</value>
        public string StudyType
        {
            get { return m_StudyType; }
            set { m_StudyType = value; }
        }

        /// <summary>
        /// Gets or sets the open mode.
        /// </summary>
        /// <value>The open mode.</value>
        public StudyOpenMode OpenMode
        {
            get { return m_OpenMode; }
            set { m_OpenMode = value; }
        }

        /// <summary>
        /// Gets or sets the study description.
        /// </summary>
        /// <value>The study description.</value>
        public string StudyDescription
        {
            get { return m_StudyDescription; }
            set { m_StudyDescription = value; }
        }

        /// <summary>
        /// Gets or sets the full name of the study.
        /// </summary>
        /// <value>The full name of the study.</value>
        public string StudyFullName
        {
            get { return m_StudyFullName; }
            set { m_StudyFullName = value; }
        }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            get
            {
                // Falls back to StudyFullName when no display text was set, so search and tree
                // labels are never blank for a study that has a full name.
                if (string.IsNullOrEmpty(m_Text))
                    return StudyFullName;
                return m_Text;
            }
            set { m_Text = value; }
        }

        /// <summary>
        /// Gets or sets the pens.
        /// </summary>
        /// <value>The pens.</value>
        public PenMapperList Pens
        {
            get { return m_Pens; }
            set { m_Pens = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StudyInfo"/> class.
        /// </summary>
        public StudyInfo()
        {
            StudyType = null;
            OpenMode = StudyOpenMode.NewArea;
            m_Pens = new PenMapperList();
        }

        #region Private members
        private string m_StudyType;
        private StudyOpenMode m_OpenMode;
        private string m_StudyDescription;
        private string m_StudyFullName;
        private string m_Text;
        private PenMapperList m_Pens;
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public object Clone()
        {
            // Text is not copied, so a clone's Text falls back to StudyFullName; the Pens list is
            // cloned so editing a clone's colours leaves the original unchanged.
            StudyInfo studyInfo = new StudyInfo();
            studyInfo.StudyType = StudyType;
            studyInfo.StudyDescription = StudyDescription;
            studyInfo.OpenMode = OpenMode;
            studyInfo.StudyFullName = StudyFullName;
            if (Pens != null)
                studyInfo.Pens = Pens.Clone() as PenMapperList;
            return studyInfo;
        }

        #endregion
    }

    /// <summary>
    /// Represents the whole study tree data.
    /// </summary>
    public class StudyTreeData
    {


        #region Private Members
        private string m_StudiesFileName = "Studies.xml";

        /// <summary>
        /// Gets the study name dictionary.
        /// </summary>
        /// <value>The study info dictionary.</value>
        public static Dictionary<string, StudyInfo> StudyInfoDictionary
        {
            get { return m_StudyInfoDictionary; }
        }

        /// <summary>
        /// Static and shared by every StudyTreeData, so each rebuild by any instance clears and
        /// refills the same dictionary.
        /// </summary>
        private static Dictionary<string, StudyInfo> m_StudyInfoDictionary = new Dictionary<string, StudyInfo>();

        /// <summary>
        /// Keys are upper-cased formula type names, so lookups here are case-insensitive as long as
        /// callers upper-case first.
        /// </summary>
        private Dictionary<string, FormulaBase> m_StudiesList = new Dictionary<string, FormulaBase>();
        private List<StudyInfo> m_StudyInfoList = new List<StudyInfo>();
        private Set<string> m_BlackList = new Set<string>();

        #endregion
        private StudyTreeNodeData m_TreeData = new StudyTreeNodeData("");

        /// <summary>
        /// Initializes a new instance of the <see cref="StudyTreeData"/> class.
        /// </summary>
        public StudyTreeData()
        {
            FillExistStudies();
        }

        /// <summary>
        /// Any failure while loading plugins or formulas is swallowed, so the tree may stay empty
        /// or hold the previous contents.
        /// </summary>
        private void FillExistStudies()
        {
            try
            {
                Chart.LoadPlugins();
                m_StudiesList.Clear();
                List<FormulaBase> allforms = FormulaBase.GetAllFormulas();
                foreach (FormulaBase f in allforms)
                {
                    // Upper-cases the type and keeps only the first formula per key, so a later
                    // formula whose type differs only by case is dropped.
                    string typeToStore = f.TypeName.ToUpper();
                    if (!m_StudiesList.ContainsKey(typeToStore))
                        m_StudiesList.Add(typeToStore, f);
                }
                BuildTreeNodes();
            }
            catch
            { }
        }

        private XmlNode ReadStudyFile()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Only the first root child named "studies" in any case is used; a missing file or
            // root is logged as an error and returns null.
            Boolean success = Lanralin.AceFile.Instance.TryReadUserXmlFile(null, xmlDoc, m_StudiesFileName);
            if (success == true)
            {
                for (int v = 0; v < xmlDoc.ChildNodes.Count; v++)
                {
                    if (xmlDoc.ChildNodes[v].Name.ToLower() == "studies")
                        return xmlDoc.ChildNodes[v];
                }
            }
            Logger.WriteError("Error Studies File: {0}.", m_StudiesFileName);
            return null;
        }


        private void BuildTreeNodes()
        {
            try
            {
                // Everything is cleared before rebuilding, so the tree, list, dictionary and
                // blacklist always describe the current file only.
                m_StudyInfoDictionary.Clear();
                m_StudyInfoList.Clear();
                this.StudyTreeNode.TreeNodeDataItems.Clear();
                m_BlackList.Clear();
                this.StudyTreeNode.Text = "הכל";
                Dictionary<string, FormulaBase> temp = new Dictionary<string, FormulaBase>();
                XmlNode root = ReadStudyFile();
                if (root != null)
                {
                    // The blacklist group is read in a first pass so it is known before any group
                    // is built, wherever it appears in the file; only the first such group counts.
                    for (int n = 0; n < root.ChildNodes.Count; n++)
                    {
                        XmlNode color = root.ChildNodes[n];
                        if (GetGroupName(color).ToLower() == "blacklist")
                        {
                            for (int i = 0; i < color.ChildNodes.Count; i++)
                            {
                                StudyInfo blackInfo = GetStudyInfo(color.ChildNodes[i]);
                                if (blackInfo == null || blackInfo.StudyName == null)
                                    continue;
                                string blackListStudy = blackInfo.StudyName.ToUpper();
                                if (!m_BlackList.Contains(blackListStudy))
                                    m_BlackList.Add(blackListStudy);
                            }
                            break;
                        }
                    }

                    for (int k = 0; k < root.ChildNodes.Count; k++)
                    {
                        XmlNode cnode = root.ChildNodes[k];
                        string templText = GetGroupName(cnode);
                        // The "אחר" group is skipped here and always added last from formulas no
                        // group claimed; the blacklist group is never shown.
                        if (templText == "אחר" || templText.ToLower() == "blacklist")
                            continue;
                        // A group with an empty name is still added to the tree but gets no
                        // studies.
                        StudyTreeNodeData tndGroup = new StudyTreeNodeData(templText);
                        this.StudyTreeNode.TreeNodeDataItems.Add(tndGroup);
                        if (!string.IsNullOrEmpty(templText))
                        {
                            for (int i = 0; i < cnode.ChildNodes.Count; i++)
                            {
                                StudyInfo sti = GetStudyInfo(cnode.ChildNodes[i]);
                                // GetStudyInfo returns null for unknown types; blacklisted studies
                                // are skipped by the name taken from the type attribute.
                                if (sti == null || sti.StudyName == null || m_BlackList.Contains(sti.StudyName.ToUpper()))
                                    continue;
                                FormulaBase fb;
                                string picker = sti.StudyType.ToUpper();
                                // temp records types already placed, so a type listed under
                                // several groups appears only under the first one.
                                if (m_StudiesList.TryGetValue(picker, out fb) && temp.ContainsKey(picker) == false)
                                {
                                    sti.StudyFullName = fb.CombineName;
                                    StudyTreeNodeData tndStudy = new StudyTreeNodeData(sti.Text);
                                    tndStudy.StudyInfo = sti;
                                    tndGroup.TreeNodeDataItems.Add(tndStudy);
                                    temp.Add(picker, fb);
                                    m_StudyInfoList.Add(sti);
                                    if (!m_StudyInfoDictionary.ContainsKey(sti.StudyName))
                                        m_StudyInfoDictionary.Add(sti.StudyName, sti);
                                }
                            }
                        }
                    }
                }
                // Collects every formula that no XML group claimed, excluding blacklisted types,
                // sorted by type name without regard to case.
                StudyTreeNodeData other = new StudyTreeNodeData("אחר");
                this.StudyTreeNode.TreeNodeDataItems.Add(other);

                List<BaseFormulaInfo> bfis = new List<BaseFormulaInfo>();
                foreach (string str in m_StudiesList.Keys)
                {
                    if (!temp.ContainsKey(str.ToUpper()))
                    {
                        FormulaBase fb = m_StudiesList[str];
                        bfis.Add(new BaseFormulaInfo(fb.TypeName, fb.CombineName, fb.Name));
                    }
                }

                bfis.Sort();
                for (int j = 0; j < bfis.Count; j++)
                {
                    BaseFormulaInfo fb = bfis[j];
                    if (!m_BlackList.Contains(fb.TypeName.ToUpper()))
                    {
                        StudyInfo sti = new StudyInfo();
                        sti.StudyType = fb.TypeName;
                        sti.StudyFullName = fb.CombineName;
                        sti.StudyName = fb.Name;
                        StudyTreeNodeData tndStudy = new StudyTreeNodeData(sti.StudyFullName);
                        sti.OpenMode = StudyOpenMode.NewArea;
                        tndStudy.StudyInfo = sti;
                        other.TreeNodeDataItems.Add(tndStudy);
                        m_StudyInfoList.Add(sti);
                        if (!m_StudyInfoDictionary.ContainsKey(sti.StudyName))
                            m_StudyInfoDictionary.Add(sti.StudyName, sti);
                    }
                }

            }
            catch(Exception ex)
            {
                // Errors stop the rebuild part way, leaving the tree with whatever groups were
                // added before the failure.
                AceLogger.WriteError("Chart Studies: #", ex.Message);
            }
        }

        /// <summary>
        /// A node not named "study" yields an empty StudyInfo whose StudyName is null.
        /// </summary>
        private StudyInfo GetStudyInfo(XmlNode study)
        {
            StudyInfo newStudy = new StudyInfo();
            if (study.Name.ToLower() != "study")
                return newStudy;

            for (int j = 0; j < study.Attributes.Count; j++)
            {
                string temp = study.Attributes[j].Name.ToLower();
                if (temp == "type")
                {
                    string typeValue = study.Attributes[j].Value.ToUpper();
                    newStudy.StudyName = typeValue;
                    if (!m_StudiesList.ContainsKey(typeValue))
                    {
                        // An unknown type keeps StudyName but leaves StudyType null, so the method
                        // returns null below.
                        Logger.WriteInfo(string.Format("Study name '{0}' was not found", typeValue));
                        continue;
                    }
                    newStudy.StudyType = m_StudiesList[typeValue].TypeName;
                    newStudy.StudyDescription = m_StudiesList[typeValue].Description;
                }
                else if (temp == "openmode")
                    newStudy.OpenMode = (StudyOpenMode)Enum.Parse(typeof(StudyOpenMode), study.Attributes[j].Value, true);
                else if (temp == "text")
                    newStudy.Text = study.Attributes[j].Value;
            }

            if (newStudy.StudyType == null)
                return null;

            if (m_StudiesList.ContainsKey(newStudy.StudyType.ToUpper()))
            {
                BaseStudy baseStudy = new BaseStudy(newStudy.StudyType);
                for (int i = 0; i < study.ChildNodes.Count; i++)
                {
                    Boolean isChanged = false;
                    if (study.ChildNodes[i].Name == "Params")
                    {
                        XmlNode nodeParams = study.ChildNodes[i];
                        for (int j = 0; j < nodeParams.Attributes.Count; j++)
                        {
                            string paramName = nodeParams.Attributes[j].Name;
                            string paramValue = nodeParams.Attributes[j].Value;
                            // Only the last attribute's result decides isChanged, so an invalid
                            // final parameter discards the earlier valid ones.
                            isChanged = baseStudy.SetParamValue(paramName, paramValue);
                            if (!isChanged)
                                Logger.WriteInfo(newStudy.StudyType + " study: bad param name or value " + paramName + "=" + paramValue);
                        }
                        if (isChanged)
                        {
                            // A parameterised study is re-registered under its own study string as
                            // key, so the plain type key is removed from m_StudiesList and later
                            // XML entries or the "אחר" group no longer find it.
                            m_StudiesList.Remove(newStudy.StudyType.ToUpper());
                            newStudy.StudyType = baseStudy.StudyString().ToUpper();
                            m_StudiesList.Add(newStudy.StudyType, baseStudy.FormulaBase);
                        }
                    }
                    else if (study.ChildNodes[i].Name == "Description")
                    {
                        newStudy.StudyDescription = study.ChildNodes[i].InnerText;
                    }
                    else if (study.ChildNodes[i].Name == "Colors")
                    {
                        XmlNode nodeColors = study.ChildNodes[i];
                        newStudy.Pens = new PenMapperList();
                        PenMapper p1 = null;
                        PenMapper p2 = null;
                        PenMapper p3 = null;
                        PenMapper p4 = null;
                        for (int j = 0; j < nodeColors.Attributes.Count; j++)
                        {
                            string colorName = nodeColors.Attributes[j].Name.ToUpper();
                            Color penColor = Color.Empty;
                            if (!BaseStudy.TryParseColorFromString(nodeColors.Attributes[j].Value, out penColor))
                                continue;
                            PenMapper pen = new PenMapper(penColor);
                            if (colorName == "C1") p1 = pen;
                            if (colorName == "C2") p2 = pen;
                            if (colorName == "C3") p3 = pen;
                            if (colorName == "C4") p4 = pen;
                        }
                        // Pens are positional: the highest colour given sets the count and gaps
                        // are filled with null. For example, C1 and C3 only produce [p1, null,
                        // p3].
                        Boolean fourth = (p4 != null);
                        Boolean third = (fourth || p3 != null);
                        Boolean second = (third || p2 != null);
                        if (second || p1 != null)
                            newStudy.Pens.Add(p1);
                        if (second)
                            newStudy.Pens.Add(p2);
                        if (third)
                            newStudy.Pens.Add(p3);
                        if (fourth)
                            newStudy.Pens.Add(p4);
                    }
                }
            }
            return newStudy;
        }

        /// <summary>
        /// Returns an empty string when the group has no name attribute; the attribute name is
        /// matched in any case.
        /// </summary>
        private string GetGroupName(XmlNode group)
        {
            for (int i = 0; i < group.Attributes.Count; i++)
            {
                if (group.Attributes[i].Name.ToLower() == "name")
                {
                    return group.Attributes[i].Value;
                }

            }
            return "";
        }

        /// <summary>
        /// Searches the study.
        /// </summary>
        /// <param name="txt">The txt.</param>
        /// <returns></returns>
        public List<StudyInfo> SearchStudy(string txt)
        {
            List<StudyInfo> stl = new List<StudyInfo>();
            if (string.IsNullOrEmpty(txt))
                return stl;
            // The match is a case-insensitive substring on full name or display text; results are
            // clones so callers cannot change the catalogue.
            string pattern = txt.ToUpper();
            for (int i = 0; i < m_StudyInfoList.Count; i++)
            {
                StudyInfo si = m_StudyInfoList[i];
                if (si.StudyFullName.ToUpper().Contains(pattern) || si.Text.ToUpper().Contains(pattern))
                    stl.Add((StudyInfo)si.Clone());
            }
            return stl;
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get { return m_StudiesFileName; }
            set
            {
                // Setting a new name reloads plugins and rebuilds the whole tree at once; setting
                // the same name does nothing.
                if (m_StudiesFileName == value)
                    return;
                m_StudiesFileName = value;
                FillExistStudies();
            }
        }

        /// <summary>
        /// Gets the tree node.
        /// </summary>
        /// <value>The tree node.</value>
        public StudyTreeNodeData StudyTreeNode
        {
            get { return m_TreeData; }
            set { m_TreeData = value; }
        }
     }

    /// <summary>
    /// Represents bant tree node data to create  study tree control.
    /// </summary>
    public class StudyTreeNodeData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StudyTreeNodeData"/> class.
        /// </summary>
        public StudyTreeNodeData()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StudyTreeNodeData"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        public StudyTreeNodeData(string text)
        {
            m_Text = text;
        }

       /// <summary>
        /// Gets the tree node data items.
        /// </summary>
        /// <value>The tree node data items.</value>
        public List<StudyTreeNodeData> TreeNodeDataItems
        {
            get { return m_TreeNodeDataItems; }
            set { m_TreeNodeDataItems = value; }
        }

        #region Private members

        private string m_Text;
        private StudyInfo m_StudyInfo;
        private List<StudyTreeNodeData> m_TreeNodeDataItems = new List<StudyTreeNodeData>();

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name of the tree node.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }


        /// <summary>
        /// Gets the study info properties.
        /// </summary>
        /// <value>The study info.</value>
        public StudyInfo StudyInfo
        {
            get { return m_StudyInfo; }
            set { m_StudyInfo = value; }
        }
        #endregion
    }

    /// <summary>
    /// Represetns base formula info
    /// </summary>
    public class BaseFormulaInfo : IComparable
    {
        public string TypeName;

        public string CombineName;

        public string Name;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseFormulaInfo"/> class.
        /// </summary>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="combineName">Name of the combine.</param>
        /// <param name="name">The name.</param>
        public BaseFormulaInfo(string typeName, string combineName, string name)
        {
            TypeName = typeName;
            CombineName = combineName;
            Name = name;
        }
        #endregion


        #region IComparable Members

        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>
        /// A 32-bit signed integer that indicates the relative order of the objects being compared. The return value has the following meanings: Value Meaning Less than zero This instance is less than <paramref name="obj"/>. Zero This instance is equal to <paramref name="obj"/>. Greater than zero This instance is greater than <paramref name="obj"/>.
        /// </returns>
        public int CompareTo(object obj)
        {
            BaseFormulaInfo bfi = obj as BaseFormulaInfo;
            // Null or foreign objects and null type names sort first; the order is by lower-cased
            // TypeName.
            if (bfi == null || bfi.TypeName == null)
                return 1;
            if (TypeName == null)
                return -1;
            return TypeName.ToLower().CompareTo(bfi.TypeName.ToLower());
        }

        #endregion
    }
}
