/*
 * A grid row that is a node in a collapsible tree: it holds its child rows and a level that
 * selects its background color. SaGrid fills Children and Level during binding. The Expanded
 * setter is the entry point: it calls Expand or Collapse, which walk the subtree through
 * SetVisible to show or hide descendant rows.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

namespace Solvelin.Ace.UI
{
    public class SaGridRow : DataGridViewRow
    {
        private bool m_Expanded;
        private List<SaGridRow> m_Children;
        /// <summary>
        /// Default until SaGrid assigns the depth from the data during binding.
        /// </summary>
        private int m_Level = 5;

        public SaGridRow()
        {
            m_Children = new List<SaGridRow>();
            m_Expanded = true;
        }

        /// <summary>A copy of the row (as the grid makes its rows of the template), with its own list of children: Mono copies a row member by member.</summary>
        public override object Clone()
        {
            SaGridRow row = (SaGridRow)base.Clone();
            row.m_Children = new List<SaGridRow>();
            return row;
        }

        private void Collapse()
        {
            m_Expanded = false;
            SetVisible(false);
        }

        private void Expand()
        {
            m_Expanded = true;
            SetVisible(true);
        }

        /// <summary>
        /// Recurses through the subtree. A child is shown only when showing is requested and this
        /// row is expanded, so a collapsed branch stays hidden when an ancestor expands. For
        /// example, expanding A whose child B is collapsed shows B, but B's children stay hidden
        /// because B's flag is false.
        /// </summary>
        private void SetVisible(bool visible)
        {
            foreach (SaGridRow row in m_Children)
            {
                row.Visible = visible && m_Expanded;
                if (row.HasChildren)
                {
                    row.SetVisible(visible && m_Expanded);
                }
            }
        }

        internal List<SaGridRow> Children
        {
            get { return m_Children; }
            set { m_Children = value; }
        }

        public int Level
        {
            get { return m_Level; }
            set
            {
                // Trace.Assert reports a non-positive level but does not stop the assignment.
                Trace.Assert(value > 0, "internal error: level<=0");
                m_Level = value;
                RefreshLevel();
            }
        }

        /// <summary>
        /// A leaf reports false even though its flag is true. Setting Expanded on a leaf forces the
        /// flag to true and hides nothing.
        /// </summary>
        public bool Expanded
        {
            get
            {
                if (m_Children.Count == 0)
                {
                    return false;
                }

                return m_Expanded;
            }
            set
            {
                if (!HasChildren)
                {
                    m_Expanded = true;
                    return;
                }

                if (m_Expanded == value)
                {
                    return;
                }

                m_Expanded = value;
                if (m_Expanded)
                {
                    Expand();
                }
                else
                {
                    Collapse();
                }
            }
        }

        public bool HasChildren
        {
            get
            {
                return m_Children.Count > 0;
            }
        }

        private SaGrid SAGrid
        {
            get
            {
                return (SaGrid)DataGridView;
            }
        }

        /// <summary>
        /// Level 1 uses color index 0. The row must already belong to an SaGrid; with no
        /// DataGridView, the SAGrid lookup gives null and this call fails.
        /// </summary>
        internal void RefreshLevel()
        {
            foreach (DataGridViewCell cell in Cells)
            {
                cell.Style.BackColor = SAGrid.GetLevelColor(m_Level - 1);
            }
        }
    }
}
