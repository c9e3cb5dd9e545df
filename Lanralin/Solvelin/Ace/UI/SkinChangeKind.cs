/*
 * Skin change kinds where Color, Font and Image are single bits, and every other member is a
 * combination or an alias of them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public enum SkinChangeKind
    {
        None = 0,
        Color = 0x1,
        Font = 0x2,
        Image = 0x4,
        FontColor = Color | Font,
        All = Color | Font | Image,
        Colors = Color,
        ColorSchemeChanged = Color,
        FontChanged = Font,
        Dimension = Font
    }
}
