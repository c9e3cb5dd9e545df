using System.Windows.Forms;

using Infragistics.Win.UltraWinTabs;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The area a control fills in its control panel; a control with tabs of its own gets their
    /// strip along the edge its orientation names.
    /// </summary>
    public class MTContentPanel : Panel
    {
        private readonly IMziControl m_MziControl;
        private readonly UltraTabSelectionControl m_TabStrip;

        public MTContentPanel(IMziControl c)
        {
            m_MziControl = c;
            Control content = c as Control;
            if (content != null)
            {
                content.Dock = DockStyle.Fill;
                Controls.Add(content);
            }
            IMultiTabMziControl multiTab = c as IMultiTabMziControl;
            if (multiTab != null && multiTab.TabsData != null)
            {
                m_TabStrip = new UltraTabSelectionControl(multiTab, this);
                m_TabStrip.Dock = DockStyle.Top;
                Controls.Add(m_TabStrip);
            }
        }

        public IMziControl MziControl
        {
            get { return m_MziControl; }
        }

        /// <summary>
        /// Gives the tab strip the thickness of its row of tabs on the edge the tabs are on; 0
        /// hides it.
        /// </summary>
        public void SetTabsPanelWidth(int width)
        {
            if (m_TabStrip == null)
                return;
            switch (m_TabStrip.TabOrientation)
            {
                case TabOrientation.BottomLeft:
                case TabOrientation.BottomRight:
                    m_TabStrip.Dock = DockStyle.Bottom;
                    break;
                case TabOrientation.LeftTop:
                case TabOrientation.LeftBottom:
                    m_TabStrip.Dock = DockStyle.Left;
                    break;
                case TabOrientation.RightTop:
                case TabOrientation.RightBottom:
                    m_TabStrip.Dock = DockStyle.Right;
                    break;
                default:
                    m_TabStrip.Dock = DockStyle.Top;
                    break;
            }
            if (m_TabStrip.Dock == DockStyle.Top || m_TabStrip.Dock == DockStyle.Bottom)
                m_TabStrip.Height = width;
            else
                m_TabStrip.Width = width;
            m_TabStrip.Visible = width > 0;
        }
    }
}
