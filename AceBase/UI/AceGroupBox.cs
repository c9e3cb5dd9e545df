using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A group box drawn in the skin's colours: with BorderStyle FixedSingle its frame is one line
    /// in the fore colour, with None no frame is drawn; Fixed3D keeps the system's frame.
    /// </summary>
    public class AceGroupBox : GroupBox
    {
        private BorderStyle m_BorderStyle = BorderStyle.Fixed3D;

        public AceGroupBox()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public BorderStyle BorderStyle
        {
            get { return m_BorderStyle; }
            set
            {
                m_BorderStyle = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_BorderStyle == BorderStyle.Fixed3D)
            {
                base.OnPaint(e);
                return;
            }
            e.Graphics.Clear(BackColor);
            Size textSize = string.IsNullOrEmpty(Text) ? Size.Empty : TextRenderer.MeasureText(Text, Font);
            int top = textSize.Height / 2;
            if (m_BorderStyle == BorderStyle.FixedSingle)
            {
                using (var pen = new Pen(ForeColor))
                    e.Graphics.DrawRectangle(pen, 0, top, Width - 1, Height - top - 1);
            }
            if (textSize.IsEmpty)
                return;
            var textRect = new Rectangle(RightToLeft == RightToLeft.Yes ? Width - textSize.Width - 8 : 8, 0, textSize.Width, textSize.Height);
            using (var back = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(back, textRect);
            TextRenderer.DrawText(e.Graphics, Text, Font, textRect, ForeColor);
        }
    }
}
