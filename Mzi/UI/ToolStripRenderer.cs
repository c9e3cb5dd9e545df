/*
 * Paints menus and toolbars from DrawStyle values. MenuToolStripRenderer draws backgrounds,
 * separators, check marks, arrows and image-margin lines itself, while MenuColorTable supplies the
 * professional renderer's hover, pressed and checked colors. The renderer builds its
 * MenuColorTable at construction from the same checked and selected styles, so both read the same
 * DrawStyle objects. When the main style is null, most of the renderer's overrides fall back to
 * base painting. StyledToolStripSeparator is a separate control that paints itself from its own
 * ForeColor and BackColor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public class MenuToolStripRenderer : ToolStripProfessionalRenderer
    {

        /// <summary>
        /// Main style: its back color fills drop-downs and separators, and its fore color paints
        /// arrows and separator lines; null restores base painting in most overrides.
        /// </summary>
        private DrawStyle m_Style = null;
        /// <summary>
        /// Only its ForeColor is read, for drop-down outlines and image-margin lines, so it must be
        /// non-null whenever m_Style is non-null.
        /// </summary>
        private DrawStyle m_BorderStyle = null;
        private DrawStyle m_SelectedStyle = null;
        private DrawStyle m_CheckedStyle = null;

        /// <summary>
        /// The check and selected styles also go into the color table, where they are read without
        /// null checks, so both must be non-null.
        /// </summary>
        public MenuToolStripRenderer(DrawStyle check, DrawStyle selected, DrawStyle ds, DrawStyle borderds)
            : base(new MenuColorTable { CheckedDs = check, SelectedDs=selected, SeparatorDs = ds})
        {
            m_Style = ds;
            m_BorderStyle = borderds;
            m_SelectedStyle = selected;
            m_CheckedStyle = check;
        }

        /// <summary>
        /// Left empty so that no tool strip gets the base renderer's border; drop-downs get their
        /// own outline in OnRenderToolStripBackground.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderArrow(System.Windows.Forms.ToolStripArrowRenderEventArgs e)
        {

            if (m_Style != null)
            {
                e.ArrowColor = m_Style.ForeColor;
            }
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// Clears the check area with the checked style's back color, or the selected style's while
        /// the item is hovered or pressed, then draws the check image only for checked menu items.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            DrawStyle ds = m_CheckedStyle;
            if (e.Item.Selected || e.Item.Pressed)
            {
                ds = m_SelectedStyle;
            }

            // just clear image backgournd
            using (Brush br = new SolidBrush(ds.BackColor))
                e.Graphics.FillRectangle(br, e.ImageRectangle);            

            ToolStripMenuItem mnu = e.Item as ToolStripMenuItem;
            if (mnu != null && mnu.Checked)
            {
                Image image = Util.ImageLoader.Load("__checkedmenu.png", true);
                e.Graphics.DrawImage(image, e.ImageRectangle.Location);
            }
        }

        /// <summary>
        /// Only real ToolStripSeparator items are styled. Example: width 100 and height 6
        /// horizontally give a line from (4,3) to (96,3); vertically a line runs down the middle
        /// with a 2 px gap at each end.
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            if (m_Style == null || !(e.Item is ToolStripSeparator))
            {
                base.OnRenderSeparator(e);
                return;
            }

            int width = e.Item.Width;
            int height = e.Item.Height;

            Color color = m_Style.ForeColor;

            using (Brush br = new SolidBrush(m_Style.BackColor))
                e.Graphics.FillRectangle(br, 0, 0, width, height);

            using (Pen pen = new Pen(color))
            {
                if (e.Vertical == false)
                {
                    e.Graphics.DrawLine(pen, 4, height / 2, width - 4, height / 2);
                }
                else
                {
                    e.Graphics.DrawLine(pen, width / 2, 2, width / 2, height - 2);
                }
            }
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            if (m_Style == null)
            {
                base.OnRenderToolStripBackground(e);
                return;
            }

            // When a style is set, only drop-downs are painted; other strips get no background
            // drawn here.
            if (!(e.ToolStrip is ToolStripDropDown))
                return;

            // Height is reduced by one because DrawRectangle covers Height+1 rows, which keeps the
            // bottom edge of the outline inside the affected bounds.
            Rectangle newRect = new Rectangle(e.AffectedBounds.X, e.AffectedBounds.Y, e.AffectedBounds.Width, e.AffectedBounds.Height-1);

            using (Brush br = new SolidBrush(m_Style.BackColor))
                e.Graphics.FillRectangle(br, newRect);

            using (Pen pen = new Pen(m_BorderStyle.ForeColor))
                e.Graphics.DrawRectangle(pen, newRect);
            
        }

        /// <summary>
        /// Draws only a vertical divider on the margin's right edge; the margin keeps the drop-down
        /// background already filled.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            if (m_Style == null)
            {
                base.OnRenderImageMargin(e);
                return;
            }

            using (Pen pen = new Pen(m_BorderStyle.ForeColor))
            {
                e.Graphics.DrawLine(pen, e.AffectedBounds.Right, e.AffectedBounds.Top, e.AffectedBounds.Right, e.AffectedBounds.Bottom);
            }
        }
    }

    /// <summary>
    /// Feeds the professional renderer flat colors: hover and selection come from SelectedDs,
    /// pressed and checked buttons from CheckedDs, and every gradient's begin, middle and end read
    /// the same value, so no gradient shows. Its fields must be set before any color is read.
    /// </summary>
    public class MenuColorTable : ProfessionalColorTable
    {
        public DrawStyle CheckedDs;
        public DrawStyle SelectedDs;
        public DrawStyle SeparatorDs;


        public override Color CheckBackground
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }

        public override Color CheckSelectedBackground
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color MenuItemSelected
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }


        public override Color MenuItemPressedGradientBegin
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color MenuItemPressedGradientEnd
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color MenuItemPressedGradientMiddle
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color MenuItemSelectedGradientBegin
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color MenuItemSelectedGradientEnd
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        /// <summary>
        /// Selected items and buttons get their outline from the selected style's fore color, not
        /// its back color.
        /// </summary>
        public override Color MenuItemBorder
        {
            get
            {
                return SelectedDs.ForeColor;
            }
        }

        public override Color ButtonSelectedGradientBegin
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color ButtonSelectedGradientEnd
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color ButtonSelectedGradientMiddle
        {
            get
            {
                return SelectedDs.BackColor;
            }
        }

        public override Color ButtonSelectedBorder
        {
            get
            {
                return SelectedDs.ForeColor;
            }
        }

        /// <summary>
        /// Pressed buttons share the checked style's back color, so pressed and checked buttons
        /// look alike.
        /// </summary>
        public override Color ButtonPressedGradientBegin
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }

        public override Color ButtonPressedGradientEnd
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }

        public override Color ButtonPressedGradientMiddle
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }

        public override Color ButtonCheckedGradientBegin
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }

        public override Color ButtonCheckedGradientEnd
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }

        public override Color ButtonCheckedGradientMiddle
        {
            get
            {
                return CheckedDs.BackColor;
            }
        }



    }


    /// <summary>
    /// Separator that paints itself from its own BackColor and ForeColor when it is wider than it
    /// is tall.
    /// </summary>
    public class StyledToolStripSeparator : ToolStripSeparator
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            int width = this.Width;
            int height = this.Height;

            // Taller-than-wide separators use default painting. Example: width 5 and height 20 use
            // the base; width 120 and height 6 give a line from (4,3) to (116,3).
            if (width < height)
            {
                base.OnPaint(e);
                return;
            }

            using (Brush br = new SolidBrush(this.BackColor))
                e.Graphics.FillRectangle(br, 0, 0, width, height);

            using (Pen pen = new Pen(this.ForeColor))
                e.Graphics.DrawLine(pen, 4, height / 2, width - 4, height / 2);
        }
    }

}
