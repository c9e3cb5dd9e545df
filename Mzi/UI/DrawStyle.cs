/*
 * Holds a foreground color, a background color and a font as one style that can be copied,
 * layered, previewed and pushed onto WinForms controls. Outside code cannot set the three values
 * through properties; they change only in the constructors and in CopyFrom, which overlays just
 * the parts of another style that are set. ToString, GetValue, GetStringValue and the Image
 * preview all read the same three fields, and ApplyDrawStyle copies them onto a whole control
 * tree.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace Solvelin.Ace.UI
{
    [Serializable] [SaveAsElement] [AceObjectImage("Solvelin.Ace.UI.Resources.skinDefault.png;Mzi")]
    public class DrawStyle : MziObjectNoId, ICloneable
    {
        /// <summary>
        /// The parameterless form yields orange text on black in the system default font.
        /// </summary>
        public DrawStyle() : this(Color.Orange, Color.Black, SystemFonts.DefaultFont) { }

        /// <summary>
        /// Built by the parameterless constructor, so Empty is orange on black rather than a style
        /// of unset values; IsNullOrEmpty compares against this one shared instance.
        /// </summary>
        private static readonly DrawStyle m_Empty = new DrawStyle(); 

        /// <summary>
        /// Color.Empty means the color is not set: CopyFrom will not copy it, ToString prints
        /// Default and GetStringValue returns an empty string.
        /// </summary>
        Color m_BackColor = Color.Empty;
        Color m_ForeColor = Color.Empty;
        Font m_Font;

        public DrawStyle(Color foreColor, Color backColor, Font font)
        {
            m_Font = font;
            m_BackColor = backColor;
            m_ForeColor = foreColor;
        }        

        /// <summary>
        /// A null font string falls back to the system default font instead of being parsed; the
        /// two color strings are always passed to Conv.str2color.
        /// </summary>
        public DrawStyle(string foreColor, string backColor, string font)
        {
            m_ForeColor = Conv.str2color(foreColor);
            m_BackColor = Conv.str2color(backColor);
            m_Font = (font == null) ? SystemFonts.DefaultFont : Conv.str2font(font);
        }

        /// <summary>
        /// With a null source both colors stay Color.Empty and the font stays null, giving a style
        /// in which nothing is set.
        /// </summary>
        public DrawStyle(DrawStyle ds)
        {
            if (ds == null)
                return;

            m_Font = ds.Font;
            m_BackColor = ds.BackColor;
            m_ForeColor = ds.ForeColor;
        }

        [Saveable()]
        [DefaultValue(null)]
        [GlobalizedCategory("Properties")]
        [DisplayName("גופן")]
        public Font Font
        {
            get { return m_Font; }
        }

        [Saveable()]
        [DefaultValue("Empty")]
        [GlobalizedCategory("Properties")]
        [DisplayName("צבע רקע")]
        public Color BackColor
        {
            get { return m_BackColor; }
        }

        [Saveable()]
        [DefaultValue("Empty")]
        [GlobalizedCategory("Properties")]
        [DisplayName("צבע טקסט")]
        public Color ForeColor
        {
            get { return m_ForeColor; }
        }

        /// <summary>
        /// Example: ForeColor Red, BackColor Empty and a null Font give "Red on Default"; with a
        /// font set, that font's own text is appended in parentheses.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder res = new System.Text.StringBuilder();

            if (ForeColor == Color.Empty)
                res.Append("Default");
            else
                res.Append(ForeColor.Name);

            res.Append(" on ");

            if (BackColor == Color.Empty)
                res.Append("Default");
            else
                res.Append(BackColor.Name);

            if (Font != null)
            {
                res.Append(" (");
                res.Append(Font.ToString());
                res.Append(")");
            }

            return res.ToString();
        }

        public static DrawStyle Empty
        {
            get { return m_Empty; }
        }

        /// <summary>
        /// Overlays only the values that are set in ds. Example: this style is Orange on Black with
        /// the default font and ds has ForeColor White, BackColor Empty and a null Font, so the
        /// result is White on Black with the font unchanged.
        /// </summary>
        public void CopyFrom(DrawStyle ds)
        {

            if (ds == null)
                return;

            if (ds.BackColor != Color.Empty)
                m_BackColor = ds.BackColor;

            if (ds.ForeColor != Color.Empty)
                m_ForeColor = ds.ForeColor;

            if (ds.Font != null)
                m_Font = ds.Font;
        }

        /// <summary>
        /// True for null or for a style that Equals the shared Empty instance.
        /// </summary>
        public static bool IsNullOrEmpty(DrawStyle ds)
        {
            if (ds == null)
                return true;
            if (ds.Equals(m_Empty))
                return true;
            return false;
            
        }

        /// <summary>
        /// Passes the same Font reference to the copy, so both styles share one Font object.
        /// </summary>
        public DrawStyle Clone()
        {
            return new DrawStyle(ForeColor, BackColor, Font);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Builds a new 8x8 preview bitmap on each read: the background color fills it when set,
        /// then a letter A is drawn in the foreground color; the caller gets a fresh Bitmap each
        /// time.
        /// </summary>
        public Image Image
        {
            get
            {
                Bitmap img = new Bitmap(8, 8);
                Graphics g = Graphics.FromImage(img);

                // With no background color the fill is skipped, so the bitmap's pixels keep their
                // initial transparent state.
                SolidBrush br = Brushes.Transparent as SolidBrush;

                if (BackColor != Color.Empty)
                {
                    br = new SolidBrush(BackColor);                    
                }

                if (br.Color != Color.Transparent)
                    g.FillRectangle(br, new Rectangle(0, 0, 8, 8));
                
                // Only the brush created for the background is disposed; the shared system brush
                // from Brushes.Transparent is left alone.
                if (BackColor != Color.Empty)
                    br.Dispose();

                br = new SolidBrush(ForeColor);

                g.DrawString("A", SystemFonts.DefaultFont, br, PointF.Empty);

                br.Dispose();
                g.Dispose();

                return img;

            }
        }

        /// <summary>
        /// Names are matched ignoring case, so "backcolor" returns BackColor; unknown names, null
        /// and empty all return null.
        /// </summary>
        public object GetValue(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            if (string.Compare(name, "BackColor", true) == 0)
                return BackColor;
            if (string.Compare(name, "ForeColor", true) == 0)
                return ForeColor;
            if (string.Compare(name, "Font", true) == 0)
                return Font;

            return null;
        }

        /// <summary>
        /// Example: for "ForeColor" set to Red this returns "Red"; an unset color or an unknown
        /// name returns an empty string, and "Font" returns the font's face name.
        /// </summary>
        public string GetStringValue(string name)
        {
            object o = GetValue(name);

            if (o == null)
                return string.Empty;

            if (o is Color)
            {
                Color c = (Color)o;
                if (c == Color.Empty)
                    return string.Empty;
                return c.Name;
            }
            if (o is Font)
                return ((Font)o).Name;

            return o.ToString();
        }

        /// <summary>
        /// Sets colors and font on c and then recurses into every child, so the whole control
        /// subtree takes the style, unset Color.Empty values included.
        /// </summary>
        public static void ApplyDrawStyle(System.Windows.Forms.Control c, DrawStyle ds)
        {
            if (c == null || ds == null)
                return;

            c.ForeColor = ds.ForeColor;
            c.BackColor = ds.BackColor;
            c.Font = ds.Font;

            foreach (System.Windows.Forms.Control child in c.Controls)
                ApplyDrawStyle(child, ds);
        }
    }
}
