/*
 * Builds a tree of named branches from an anf text file and answers which integer codes belong to
 * a branch and its descendants. Load decodes the file with the OEM code page from Hebrew, and
 * LoadBranch walks it recursively. A line of carets and a name opens a node one level below its
 * parent, and numeric lines add codes to the open node. Each node is also registered under its
 * main and English names, so GetBranchCodes can start from any branch while GetAllCodes starts at
 * the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Lanralin;
using System.Diagnostics;

namespace Solvelin.Ace.Daily
{
    class BranchReader
    {
        /// <summary>
        /// The first node loaded under a name keeps that name; a later node with the same main or
        /// English name is reachable only through the tree.
        /// </summary>
        Dictionary<string, BranchTreeNode> m_Branches = new Dictionary<string, BranchTreeNode>();
        BranchTreeNode m_RootNode;
        /// <summary>
        /// Group 1 is the caret run that gives the depth, group 2 the main name and group 4 an
        /// optional English name; "^^Banks^Banks En" gives level 2, "Banks" and "Banks En", and no
        /// name can contain a caret.
        /// </summary>
        static Regex m_BranchLineRegex = new Regex("^(\\^+)([^\\^]+)(\\^([^\\^]+))?$");

        public void Load(string anfPath)
        {
            if (!File.Exists(anfPath))
            {
                throw new AceException("The specified anf file '{0}' wasn't found.", anfPath);
            }
            var lines = File.ReadAllLines(anfPath, Encoding.GetEncoding(Hebrew.OemCodePage));
            m_Branches.Clear();
            int currentLine;
            // Index 0 is skipped, so the root branch must be on the second line; if that line does
            // not match the pattern, the root is null and GetAllCodes returns an empty list.
            m_RootNode = LoadBranch(lines, 1, out currentLine); // read root node - [BRANCH NAMES]
        }


        /// <summary>
        /// Returns the node whose header is at startIndex, and readTillIndex reports the last line
        /// consumed so the parent can resume after it. For "^All", "^^Banks", "100", "^^Insurance",
        /// the call for "^^Banks" takes 100, meets a header at its own level, steps back and
        /// reports the index of "100".
        /// </summary>
        private BranchTreeNode LoadBranch(string[] readLines, int startIndex, out int readTillIndex)
        {
            readTillIndex = startIndex;
            string curLine = Hebrew.P2L(readLines[startIndex], false);
            Match m = m_BranchLineRegex.Match(curLine);
            if (!m.Success) { return null; }

            int level = m.Groups[1].Value.Length;
            string mainName = m.Groups[2].Value;
            string engName = m.Groups[4].Value != null ? m.Groups[4].Value : string.Empty;

            BranchTreeNode newBranchNode = new BranchTreeNode(mainName, engName);

            Trace.Assert(!string.IsNullOrEmpty(mainName));

            if (!m_Branches.ContainsKey(mainName))
            {
                m_Branches.Add(mainName, newBranchNode);
            }
            if (!string.IsNullOrEmpty(engName) && !m_Branches.ContainsKey(engName))
            {
                m_Branches.Add(engName, newBranchNode);
            }

            if (startIndex == readLines.Length - 1) 
            {
                // the last line - can't have sub branches, don't try to read 
                // more lines
                readTillIndex = startIndex;
                return newBranchNode; 
            }


            int currentIdx = startIndex;
            do
            {
                currentIdx++;
                var fileLine = readLines[currentIdx];
                string physicalLine = Hebrew.P2L(fileLine, false);
                if (!string.IsNullOrEmpty(physicalLine))
                {
                    // Digit lines that fail int parsing, such as "12a", are skipped, as are lines
                    // that start with neither a digit nor a caret.
                    if (Char.IsDigit(physicalLine[0]))
                    {
                        int seccode;
                        if (int.TryParse(physicalLine, out seccode))
                        {
                            newBranchNode.Seccodes.Add(seccode);
                        }
                    }
                    else if (physicalLine[0] == '^')
                    {
                        // a sub branch
                        Match subM = m_BranchLineRegex.Match(physicalLine);
                        if (subM.Success)
                        {
                            int subLevel = subM.Groups[1].Value.Length;
                            // Any depth other than exactly one below this branch ends it, whether
                            // the header is a sibling, an ancestor's sibling or two levels deeper.
                            if (subLevel - level != 1)
                            {
                                currentIdx--;
                                break;
                            }
                            int tillIndex;
                            newBranchNode.Nodes.Add(LoadBranch(readLines, currentIdx, out tillIndex));
                            currentIdx = tillIndex;
                        }
                    }
                }
            } while (currentIdx < readLines.Length - 1);
            // Stepping back one line leaves the line that stopped the loop for the caller to read;
            // when the loop ran to the end of the file, the last line counts as consumed here.
            readTillIndex = currentIdx;
            return newBranchNode;
        }


        internal List<int> GetAllCodes()
        {
            return GetBranchCodes(m_RootNode);
        }

        /// <summary>
        /// An unknown name gives null, whereas a missing root gives GetAllCodes an empty list.
        /// </summary>
        internal List<int> GetBranchCodes(string branchName)
        {
            if (!m_Branches.ContainsKey(branchName)) 
            { 
                return null; 
            }
            return GetBranchCodes(m_Branches[branchName]);
        }

        /// <summary>
        /// The node's own codes come first, with any duplicates among them kept, then descendant
        /// codes depth-first, skipping any already collected; a null node yields an empty list.
        /// </summary>
        List<int> GetBranchCodes(BranchTreeNode branchTreeNode)
        {
            if (branchTreeNode == null) { return new List<int>(); }
            List<int> result = new List<int>(branchTreeNode.Seccodes);
            foreach (var subNodeBranch in branchTreeNode.Nodes)
            {
                var codes = GetBranchCodes(subNodeBranch);
                foreach (var c in codes)
                {
                    if (!result.Contains(c))
                    {
                        result.Add(c);
                    }
                }
            }
            return result;
        }

        internal BranchTreeNode RootNode
        {
            get { return m_RootNode; }
        }
    }

    /// <summary>
    /// Holds a branch's captions, child branches and codes; the lists are handed out directly and
    /// filled by BranchReader while loading.
    /// </summary>
    class BranchTreeNode
    {
        string m_Caption;
        string m_CaptionEn;
        List<BranchTreeNode> m_Nodes;
        List<int> m_Seccodes;

        public BranchTreeNode(string caption, string captionEn) :
            this(caption, captionEn, new List<BranchTreeNode>(), new List<int>())
        {
        }
        public BranchTreeNode(string caption, string captionEn, 
            List<BranchTreeNode> nodes, List<int> seccodes)
        {
            m_Caption = caption;
            m_CaptionEn = captionEn;
            m_Nodes = nodes;
            m_Seccodes = seccodes;
        }

        public string Caption
        {
            get { return m_Caption; }
        }

        public string CaptionEn
        {
            get { return m_CaptionEn; }
        }

        internal List<BranchTreeNode> Nodes
        {
            get { return m_Nodes; }
        }

        public List<int> Seccodes
        {
            get { return m_Seccodes; }
        }
    }
}
