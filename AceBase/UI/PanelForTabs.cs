using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A panel under a tab strip of TabHeight pixels at its top: the part below the strip is framed
    /// in BorderColor, so the panel reads as the page of the selected tab.
    /// </summary>
    public class PanelForTabs : Panel
    {
        private Color m_BorderColor = SystemColors.ControlDark;
        private int m_TabHeight;

        public PanelForTabs()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Color BorderColor
        {
            get { return m_BorderColor; }
            set
            {
                m_BorderColor = value;
                Invalidate();
            }
        }

        public int TabHeight
        {
            get { return m_TabHeight; }
            set
            {
                m_TabHeight = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int top = System.Math.Max(0, m_TabHeight - 1);
            using (var pen = new Pen(m_BorderColor))
                e.Graphics.DrawRectangle(pen, 0, top, Width - 1, Height - top - 1);
        }
    }
}
