/*
 * A class-level attribute, repeatable on one class, that declares a toolbar's name, visibility and
 * docking edge. The name goes through Locale.GetString at construction, so ToolbarName holds the
 * localized text that the toolbar manager uses as its dictionary key.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    [AttributeUsage(
            AttributeTargets.Class,
            AllowMultiple = true)]
    public sealed class ToolBarLayoutAttribute : Attribute
    {
        private String m_ToolbarName;
        private Boolean m_Visible;
        private Edge m_Edge;

        public ToolBarLayoutAttribute(String toolbarName, Boolean visible, Edge edge)
        {
            m_ToolbarName = Solvelin.Ace.Util.Locale.GetString(toolbarName);
            m_Visible = visible;
            m_Edge = edge;
        }

        public String ToolbarName
        {
            get { return m_ToolbarName; }
        }

        public Boolean Visible
        {
            get { return m_Visible; }
        }

        public Edge Edge
        {
            get { return m_Edge; }
        }
    }
}
