/*
 * Draws a hyperlink property's label as underlined text in a configurable link colour, across the
 * row from the end of the label column. Text that is too wide is cut off with an ellipsis, and
 * right-to-left grids get right-aligned text.
 */
using System;
using Lanralin;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Solvelin.Ace.Util;

using VisualHint.SmartPropertyGrid;

namespace Solvelin.Ace.UI
{
    public class AceDrawManager : LightColorDrawManager
    {

        /// <summary>
        /// Colour for every hyperlink label. It replaces whatever text colour the grid passes to
        /// the drawing method.
        /// </summary>
        private Color m_LinkColor = Color.White;

        public Color LinkColor
        {
            get { return m_LinkColor; }
            set
            {
                // Setting the same colour again skips the refresh. Any other value repaints the
                // whole grid so the labels already drawn pick it up.
                if (m_LinkColor.Equals(value))
                    return;

                m_LinkColor = value;
                Grid.Refresh();
            }
        }

        public override void DrawPropertyHyperlinkLabelText(Graphics graphics, Rectangle labelColumnRect, Color textColor, PropertyVisibleDeepEnumerator enumSelf)
        {
            // The rectangle starts at the left column width plus the text margin. Its width is the
            // clip width minus a margin on each side.
            labelColumnRect.X = Grid.LeftColumnWidth;
            labelColumnRect.Width = (int)graphics.VisibleClipBounds.Width;
            labelColumnRect.X += Grid.GlobalTextMargin;
            labelColumnRect.Width -= 2 * Grid.GlobalTextMargin;
            labelColumnRect.Height -= 1;
            labelColumnRect = Grid.TransformRectIfRTL(labelColumnRect);

            string text = enumSelf.Property.DisplayName;
            // The colour passed in by the grid is ignored in favour of LinkColor.
            textColor = m_LinkColor;

            // The underlined font is built from the property's own font and disposed once the text
            // is drawn.
            using (Font font = new Font(enumSelf.Property.Font, FontStyle.Underline))
            {
                // Text that fits is drawn as is. Wider text is cut with an end ellipsis.
                if (Win32Calls.GetTextExtent(graphics, text, font).Width <= labelColumnRect.Width)
                    Win32Calls.DrawText(graphics, text, ref labelColumnRect, font, textColor, Win32Calls.DT_VCENTER | Win32Calls.DT_SINGLELINE | Win32Calls.DT_NOPREFIX | ((Grid.RightToLeft == RightToLeft.Yes) ? Win32Calls.DT_RIGHT : 0));
                else
                    Win32Calls.DrawText(graphics, text, ref labelColumnRect, font, textColor, Win32Calls.DT_VCENTER | Win32Calls.DT_SINGLELINE | Win32Calls.DT_END_ELLIPSIS | Win32Calls.DT_NOPREFIX | ((Grid.RightToLeft == RightToLeft.Yes) ? Win32Calls.DT_RIGHT : 0));
            }
        }
    }
}
