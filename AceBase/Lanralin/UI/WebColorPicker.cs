/*
 * Builds a static palette of the opaque, non-system known colors and lays it in a grid of 14-pixel
 * cells. Painting and hit testing use the same index mapping: index i sits at column i % Columns
 * and row i / Columns. Show moves the control out of any earlier parent into a borderless form
 * created on first use. Losing focus hides that form.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lanralin.UI
{
    /// <summary>
    /// A palette of the named web colors. Show(x, y) opens it in a small borderless window at a screen
    /// point; a click on a swatch sets Color, raises SelectedColorChanged and closes the window.
    /// </summary>
    public class WebColorPicker : UserControl
    {
        public const int PreferredWidth = 142;
        private const int Cell = 14;
        /// <summary>
        /// Integer division gives 142 / 14 = 10 columns, which cover 140 pixels and leave a 2-pixel
        /// strip outside every cell.
        /// </summary>
        private const int Columns = PreferredWidth / Cell;

        /// <summary>
        /// Static, so the list is built once and shared by all pickers.
        /// </summary>
        private static readonly Color[] m_Colors = Enum.GetValues(typeof(KnownColor)).Cast<KnownColor>()
            .Select(Color.FromKnownColor).Where(c => !c.IsSystemColor && c.A == 255).ToArray();

        private Color m_Color = Color.Black;
        private Form m_Popup;

        public event EventHandler SelectedColorChanged;

        public WebColorPicker()
        {
            DoubleBuffered = true;
            // Rounds the row count up; for example 95 colors give (95 + 9) / 10 = 10 rows, a
            // height of 140.
            Size = new Size(PreferredWidth, ((m_Colors.Length + Columns - 1) / Columns) * Cell);
        }

        public Color AutoColor { get; set; }

        public Color Color
        {
            get { return m_Color; }
            set { m_Color = value; Invalidate(); }
        }

        /// <summary>Opens the palette in its own top-level window at the given screen point.</summary>
        public void Show(int x, int y)
        {
            if (m_Popup == null)
            {
                m_Popup = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    ClientSize = Size
                };
                // Hides rather than closes, so the same form and picker are reused by the next
                // Show.
                m_Popup.Deactivate += (s, e) => m_Popup.Hide();
            }
            // On the first Show, or after the picker was put elsewhere, it moves to the popup's
            // top-left corner.
            if (Parent != m_Popup)
            {
                Parent?.Controls.Remove(this);
                Location = Point.Empty;
                m_Popup.Controls.Add(this);
            }
            m_Popup.Location = new Point(x, y);
            Visible = true;
            m_Popup.Show();
        }

        private int IndexAt(Point p)
        {
            // For example a click at (30, 20) is row 1, column 2, giving index 12.
            int i = (p.Y / Cell) * Columns + p.X / Cell;
            // Without the X check, a click in the 2-pixel strip would wrap into the next row. An
            // index past the last color of a short final row also gives -1.
            return p.X < Columns * Cell && i >= 0 && i < m_Colors.Length ? i : -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            for (int i = 0; i < m_Colors.Length; i++)
            {
                // Each swatch is 13 pixels, leaving a 1-pixel gap between cells.
                var r = new Rectangle((i % Columns) * Cell, (i / Columns) * Cell, Cell - 1, Cell - 1);
                using (var b = new SolidBrush(m_Colors[i]))
                    e.Graphics.FillRectangle(b, r);
                // Compares ARGB values, because Color equality also compares names, and a color
                // set from outside may not be a named one.
                if (m_Colors[i].ToArgb() == m_Color.ToArgb())
                    e.Graphics.DrawRectangle(Pens.White, r);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = IndexAt(e.Location);
            if (i < 0)
                return;
            Color = m_Colors[i];
            SelectedColorChanged?.Invoke(this, EventArgs.Empty);
            // m_Popup is null when the picker sits on a form without Show having been called.
            m_Popup?.Hide();
        }
    }
}
