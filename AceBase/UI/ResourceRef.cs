using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A named value of a skin's reference group (RefGroup): a color ($id) or a font kind that the skin's
    /// draw styles and the css template refer to instead of a literal value.
    /// </summary>
    public class ResourceRef
    {
        public ResourceRef(string id, string value, string description)
        {
            Id = id;
            Value = value;
            Dictription = description;
        }

        public string Id { get; private set; }

        public string Value { get; set; }

        public string Dictription { get; private set; }

        public override string ToString()
        {
            return Id + "=" + Value;
        }
    }

    /// <summary>A color reference: Value is a color name or #rrggbb.</summary>
    public class ColorRef : ResourceRef
    {
        public ColorRef(string id, string color, string description)
            : base(id, color, description)
        {
        }

        public Color RealColor
        {
            get
            {
                try
                {
                    return ColorTranslator.FromHtml(Value);
                }
                catch (Exception)
                {
                    return Color.Empty;
                }
            }
        }
    }

    /// <summary>
    /// A font kind: Value is the font ("Tahoma, 9pt") and Sizes the point sizes its group's size index
    /// chooses from.
    /// </summary>
    public class FontRef : ResourceRef
    {
        private readonly string[] m_Sizes;

        public FontRef(string id, string fontName, string description, string sizes)
            : base(id, fontName, description)
        {
            m_Sizes = (sizes ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        /// <summary>The font at a size index; an index past the sizes takes the last size.</summary>
        public string GetFont(int index)
        {
            if (m_Sizes.Length == 0)
                return Value;
            index = Math.Max(0, Math.Min(index, m_Sizes.Length - 1));
            return AddSizeToFontName(Value, m_Sizes[index]);
        }

        public Font GetRealFont(int index)
        {
            return (Font)new FontConverter().ConvertFromInvariantString(GetFont(index));
        }

        /// <summary>"Tahoma, 9pt" with size "10.25" gives "Tahoma, 10.25pt"; a name without a size gets one.</summary>
        public static string AddSizeToFontName(string fontName, string size)
        {
            size = size.Trim();
            if (fontName == (rx)@",\s*[\d.]+\s*(p[tx])")
                return fontName + (rx)@",\s*[\d.]+\s*(p[tx])" / (", " + size + "$1");
            return fontName + ", " + size + "pt";
        }

        /// <summary>The css font shorthand of a font, e.g. "bold 12pt Tahoma".</summary>
        public static string FontToHtml(Font font)
        {
            if (font == null)
                return "";
            string style = (font.Italic ? "italic " : "") + (font.Bold ? "bold " : "");
            return style + font.SizeInPoints.ToString(CultureInfo.InvariantCulture) + "pt " + font.FontFamily.Name;
        }
    }
}
