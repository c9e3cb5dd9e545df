using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A tree view whose nodes are selected with Ctrl+click besides the current one (SelectedNodes,
    /// in the order picked); a plain click or the keyboard selects one node again.
    /// </summary>
    public class TreeViewMultiSelect : TreeView
    {
        private readonly List<TreeNode> m_SelectedNodes = new List<TreeNode>();
        private readonly Dictionary<TreeNode, Color[]> m_Colors = new Dictionary<TreeNode, Color[]>();

        public IList<TreeNode> SelectedNodes
        {
            get { return m_SelectedNodes.AsReadOnly(); }
        }

        /// <summary>Whether the selection is hidden while the tree has no focus.</summary>
        public bool HideSelectionOnLeave
        {
            get { return HideSelection; }
            set { HideSelection = value; }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) == 0)
                ClearSelectedNodes();
            if (e.Node != null && !m_SelectedNodes.Contains(e.Node))
                Mark(e.Node);
            base.OnAfterSelect(e);
        }

        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            // Ctrl+click on a node already picked (not the current one) drops it again.
            if ((ModifierKeys & Keys.Control) != 0 && e.Node != SelectedNode && m_SelectedNodes.Contains(e.Node))
                Unmark(e.Node);
            base.OnNodeMouseClick(e);
        }

        private void Mark(TreeNode node)
        {
            m_SelectedNodes.Add(node);
            if (m_SelectedNodes.Count > 1)
            {
                m_Colors[node] = new[] { node.ForeColor, node.BackColor };
                node.ForeColor = SystemColors.HighlightText;
                node.BackColor = SystemColors.Highlight;
            }
        }

        private void Unmark(TreeNode node)
        {
            m_SelectedNodes.Remove(node);
            Color[] colors;
            if (m_Colors.TryGetValue(node, out colors))
            {
                node.ForeColor = colors[0];
                node.BackColor = colors[1];
                m_Colors.Remove(node);
            }
        }

        private void ClearSelectedNodes()
        {
            foreach (TreeNode node in m_SelectedNodes.ToArray())
                Unmark(node);
        }
    }
}
