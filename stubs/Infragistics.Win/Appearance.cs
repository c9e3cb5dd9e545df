// Stand-in for Infragistics.Win's Appearance, Alpha and UltraWinTabs.TabOrientation (commercial
// assembly, not served): how a tab or tab control is coloured and which edge the tabs sit on.
using System.Drawing;

namespace Infragistics.Win
{
    /// <summary>
    /// Transparent leaves a border undrawn.
    /// </summary>
    public enum Alpha
    {
        Default,
        Opaque,
        Transparent,
    }

    /// <summary>
    /// Colours and image of an element; an empty colour means the owner's own.
    /// </summary>
    public class Appearance
    {
        public Color BackColor { get; set; } = Color.Empty;
        public Color ForeColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public Alpha BorderAlpha { get; set; }
        public Font Font { get; set; }

        /// <summary>
        /// An Image, or an int index into the owner's ImageList.
        /// </summary>
        public object Image { get; set; }
    }
}

namespace Infragistics.Win.UltraWinTabs
{
    /// <summary>
    /// The edge the tabs sit on, then where along it they start.
    /// </summary>
    public enum TabOrientation
    {
        Default,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        LeftTop,
        LeftBottom,
        RightTop,
        RightBottom,
    }
}
