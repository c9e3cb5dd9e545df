using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI {
    /// <summary>
    /// This class renders the Ace MarkupLanguage tagged strings.
    /// </summary>
    public class MLRenderer {
        /// <summary>
        /// Color.Empty marks "nothing saved", so only the first color change inside a font or
        /// button tag is remembered and nested color changes are not stacked.
        /// </summary>
        private System.Drawing.Color m_PrevTextColor = System.Drawing.Color.Empty;
        private string m_Input;
        private Font m_Font;
        private Color m_BgColor;
        private Color m_TextColor;
        private Font m_DefaultFont;
        private string m_DefaultFace = "Microsoft Sans Serif";
        private string m_FontFace;
        private float m_DefaultSize = 20F;
        private float m_FontSize;
        private Rectangle m_TextAreaBounds = Rectangle.Empty;
        private Rectangle m_VisibleTextArea = Rectangle.Empty;
        private FontStyle m_DefaultFontStyle;
        private FontStyle m_FontStyle;
        private Color m_DefaultTextColor = System.Drawing.Color.White;
        private RightToLeft m_Rtl = RightToLeft.Yes;
        private List<HitArea> m_HitList;


        /// <summary>
        /// Used only by the GetHitText functions.
        /// </summary>
        private class HitArea {
            /// <summary>
            /// Stored already shifted left by its width in right-to-left mode, so Contains works on
            /// normal left-origin rectangles.
            /// </summary>
            private RectangleF m_Rect;
            private string m_Text = string.Empty;
            private string m_Id = string.Empty;

            internal HitArea(string text, RectangleF hitrect) {
                m_Text = text;
                m_Rect = hitrect;
            }
            internal RectangleF Rect {
                get { return m_Rect; }
                set { m_Rect = value; }
            }
            internal string Text {
                get { return m_Text; }
                set { m_Text = value; }
            }
            internal string Id {
                get { return m_Id; }
                set { m_Id = value; }
            }
        }

        /// <summary>
        /// Initializes a new instance of the MLRenderer class.
        /// </summary>
        public MLRenderer() {
            SetDefaults();
        }

        /// <summary>
        /// Saves the text color.
        /// </summary>
        private void SaveTextColor() {
            // Only the outermost color is kept; a second color attribute before the closing tag
            // does not overwrite the saved one.
            if (m_PrevTextColor == Color.Empty)
                m_PrevTextColor = m_TextColor;
        }

        /// <summary>
        /// Restores the saved text color if any was saved.
        /// </summary>
        private void RestoreTextColor() {
            if (m_PrevTextColor != Color.Empty)
                m_TextColor = m_PrevTextColor;
            // Always cleared, so the next tag starts a fresh save even if nothing had been saved.
            m_PrevTextColor = Color.Empty;
        }

        #region default properties
        /// <summary>
        /// Sets the default properties.
        /// </summary>
        private void SetDefaults() {
            m_PrevTextColor = Color.Empty;
            m_BgColor = Color.Black;
            m_TextColor = m_DefaultTextColor;
            m_FontFace = m_DefaultFace;
            m_FontSize = m_DefaultSize;
            m_FontStyle = DefaultFontStyle;
            // Rebuilt on every call, so changes to the Default properties take effect at the next
            // Render.
            m_DefaultFont = new Font(DefaultFontFace, DefaultFontSize, DefaultFontStyle);
            m_Font = new Font(FontFace, FontSize, FontStyle);
        }
        /// <summary>
        /// Default text color.
        /// </summary>
        public Color DefaultTextColor {
            get { return m_DefaultTextColor; }
            set { m_DefaultTextColor = value; }
        }
        /// <summary>
        /// Default font size.
        /// </summary>
        public float DefaultFontSize {
            get { return m_DefaultSize; }
            set { m_DefaultSize = value; }
        }
        /// <summary>
        /// Default font face.
        /// </summary>
        public string DefaultFontFace {
            get { return m_DefaultFace; }
            set { m_DefaultFace = value; }
        }
        /// <summary>
        /// Default font style.
        /// </summary>
        public FontStyle DefaultFontStyle {
            get { return m_DefaultFontStyle; }
            set { m_DefaultFontStyle = value; }
        }
        #endregion

        #region current values management
        /// <summary>
        /// Current font style.
        /// </summary>
        private FontStyle FontStyle {
            get { return m_FontStyle; }
            set {
                // Skipping equal values avoids allocating a new Font for tags that change nothing.
                if (m_FontStyle != value) {
                    m_FontStyle = value;
                    m_Font = new Font(FontFace, FontSize, m_FontStyle);
                }
            }
        }
        /// <summary>
        /// Current font size.
        /// </summary>
        private float FontSize {
            get {
                // A zero size would be rejected by the Font constructor, so zero falls back to the
                // default size.
                if (m_FontSize.Equals(0f))
                    m_FontSize = m_DefaultSize;
                return m_FontSize;
            }
            set {
                if (!m_FontSize.Equals(value)) {
                    m_FontSize = value;
                    m_Font = new Font(FontFace, m_FontSize, FontStyle);
                }
            }
        }
        #endregion
        /// <summary>
        /// Current input value to render.
        /// </summary>
        public string Input { get { return m_Input; } set { m_Input = value; } }

        #region font face
        private string FontFace {
            get { if (m_FontFace == null) m_FontFace = m_DefaultFace; return m_FontFace; }
            set {
                // remove redundant surrounding quotes if any
                if (value.StartsWith("\"") && value.EndsWith("\"")) {
                    value = value.Substring(1, value.Length - 2);
                }
                m_FontFace = value;
                m_Font = new Font(m_FontFace, FontSize, FontStyle);
            }
        }
        #endregion

        #region static source methods
        /// <summary>
        /// Returns the inner text of the given input string.
        /// </summary>
        /// <param name="input">The ace tagged string.</param>
        /// <returns>string.</returns>
        public static string GetShortInnerText(string input, int maxlen = 30) {
            if (input == null) return string.Empty;
            // After two tags everything left is dropped, so only the text before the second tag is
            // shown, e.g. "a<b>bc</b>de" gives "abc".
            string aux = input; string res = string.Empty; string before = string.Empty; string after = string.Empty; int attrHit = 0;
            while (GetAttributeString(aux, ref before, ref after) != null) {
                res += before; aux = after; attrHit++;
                if (attrHit >= 2) { aux = string.Empty; break; }
            }
            res += aux;
            // The result is exactly maxlen long, e.g. 40 chars with maxlen 30 gives 27 chars plus
            // "...". A maxlen below 3 makes Substring throw.
            if (res.Length > maxlen){ res = res.Substring(0, maxlen-3); res += "..."; }
            return res;
        }

        /// <summary>
        /// Returns the inner text of the given input string.
        /// </summary>
        /// <param name="input">The ace tagged string.</param>
        /// <returns>string.</returns>
        public static string GetInnerText(string input) {
            if (input == null) return string.Empty;

            string aux = input;
            string res = string.Empty;
            string before = string.Empty;
            string after = string.Empty;

            // Every tag is stripped; an unclosed '<' stops the loop and the rest is kept verbatim.
            while (GetAttributeString(aux, ref before, ref after) != null) {
                res += before;
                aux = after;
            }
            res += aux;
            return res;
        }

        /// <summary>
        /// Searches an attribute using the tag identifiers as defined by us.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="before"></param>
        /// <param name="after"></param>
        /// <returns></returns>
        private static string GetAttributeString(string input, ref string before, ref string after) {
            before = input;
            after = "";
            int start = input.IndexOf('<');
            if (start < 0) return null; // nothing special was found
            // A trailing '<' is treated as plain text.
            if (start >= (input.Length - 1)) return null; // nothing special after the start tag

            before = input.Substring(0, start);
            after = input.Substring(start + 1);

            int end = after.IndexOf('>');
            // Without a closing '>' the whole input counts as text, and the caller's loop ends.
            if (end < 0) { before = input; after = ""; return null; } // improper tag format. do nothing
            string attrib = after.Substring(0, end);
            after = after.Substring(end + 1);

            return attrib;
        }
        #endregion

        #region color conv
        /// <summary>
        /// Returns a suitable color converter.
        /// </summary>
        private static ColorConverter ColorConv {
            get {
                if (m_ColorConv == null) {
                    m_ColorConv = new ColorConverter();
                }
                return m_ColorConv;
            }
        }

        #endregion

        /// <summary>
        /// Recognizes and processes the special tags like the button and font tags.
        /// </summary>
        /// <param name="attr">The attribute string.</param>
        /// <param name="text">The text in between the tags.</param>
        private void ProcessSpecial(string attr, string text, RectangleF hit_rect) {
            // In right-to-left mode the run was drawn leftward from X, so the rectangle is moved
            // to start at its left edge.
            if (RightToLeft == RightToLeft.Yes) {
                hit_rect.X -= hit_rect.Width;
            }
            // The opening tag is called with the text before it, so Text and Rect are set again
            // when the closing tag arrives with the button's own text.
            if (attr.StartsWith("btn")) {
                m_Hit = new HitArea(text, hit_rect);
            }
            else if (attr == "/btn" && m_Hit != null) {
                m_Hit.Text = text;
                m_Hit.Rect = hit_rect;
                m_HitList.Add(m_Hit);
                m_Hit = null;
            }

            // Attributes are space-separated name=value pairs; values holding spaces are only
            // supported for the color case below.
            string[] al = attr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < al.Length; i++) {
                string[] v = al[i].Split('=');
                if (v.Length == 2) {
                    if (v[0] == "color") {
                        SaveTextColor();
                        string s = v[1];
                        // A color like "color=10, 20, 30" is split into three tokens by the space
                        // split; the two following tokens are joined back before conversion.
                        if (s.Contains(",") && s.Split(',').Length < 3 && i + 2 < al.Length) {    // there were 2 commas in the color string so we use the next values
                            s = s + al[i + 1] + al[i + 2];
                            i += 2;
                        }
                        // An unknown color name makes ColorConverter throw, which is not caught
                        // here.
                        m_TextColor = (Color)ColorConv.ConvertFromString(s);
                    }
                    else if (v[0] == "face") {
                        FontFace = v[1];
                    }
                    else if (v[0] == "size") {
                        float size = 0;
                        if (float.TryParse(v[1], out size))
                            FontSize = size;
                    }
                    else if (v[0] == "style") {
                        try {
                            FontStyle style = (FontStyle)(Enum.Parse(typeof(FontStyle), v[1]));
                            FontStyle = style;
                        }
                        catch (Exception) { }; //ignore it
                    }
                    else if (v[0].Equals("id", StringComparison.InvariantCultureIgnoreCase)) {
                        // Id only sticks when given inside an open button tag.
                        if (m_Hit != null) m_Hit.Id = v[1];
                    }
                }
            }
        }

        /// <summary>
        /// Processes the given attribute to determine the correct properties to use during a specified string rendering.
        /// </summary>
        /// <remarks>The markup is used by specifying a string that starts with the tag start(default:'&lt;') and another character(default:'&gt;')</remarks>
        /// <param name="attr">Processed attribute.</param>
        /// <param name="sf">The format.</param>
        private void ProcessAttribute(string attr, StringFormat sf) {
            if (attr == string.Empty) return;
            switch (attr) {
                case "b":
                    // Style is taken from the current Font so bold, italic and underline combine
                    // independently.
                    if (!m_Font.Bold)
                        FontStyle = m_Font.Style | FontStyle.Bold;
                    break;
                case "/b":
                    FontStyle = m_Font.Style & ~FontStyle.Bold;
                    break;
                case "i":
                    if (!m_Font.Italic)
                        FontStyle = m_Font.Style | FontStyle.Italic;
                    break;
                case "/i":
                    FontStyle = m_Font.Style & ~FontStyle.Italic;
                    break;
                case "u":
                    if (!m_Font.Underline)
                        FontStyle = m_Font.Style | FontStyle.Underline;
                    break;
                case "/u":
                    FontStyle = m_Font.Style & ~FontStyle.Underline;
                    break;
                case "/btn":
                case "/font":
                    // Closing a font or button resets everything to defaults, not to the state
                    // before the tag, so nested font tags do not unwind.
                    FontFace = m_DefaultFace;
                    RestoreTextColor();
                    FontSize = m_DefaultSize;
                    FontStyle = DefaultFontStyle;
                    break;
                case "ltr":
                    // Inside an ltr run the text is laid out left to right but aligned to the far
                    // side, which keeps it anchored at the current right-to-left position.
                    sf.FormatFlags = sf.FormatFlags & ~(StringFormatFlags.DirectionRightToLeft);
                    sf.Alignment = StringAlignment.Far;
                    break;
                case "/ltr":
                    if (RightToLeft == RightToLeft.Yes)
                        sf.FormatFlags = sf.FormatFlags | StringFormatFlags.DirectionRightToLeft;
                    sf.Alignment = StringAlignment.Near; 
                    break;
            }
        }

        /// <summary>
        /// Return the text limits of the last rendered.
        /// </summary>
        public Rectangle TextAreaBounds { get { return m_TextAreaBounds; } set { m_TextAreaBounds = value; } }
        /// <summary>
        /// Returns the exact visible area actually occupied by the text.
        /// </summary>
        public Rectangle VisibleTextArea { get { return m_VisibleTextArea; } }

        /// <summary>
        /// First method to use. Erases the surface and renders the known inputs as set by the user.
        /// </summary>
        /// <param name="g">The graphics object to render on.</param>
        public void Render(Graphics g) { Render(g, true); }
        /// <summary>
        /// Provides access to the RightToLeft properties.
        /// </summary>
        public RightToLeft RightToLeft { get { return m_Rtl; } set { m_Rtl = value; } }

        /// <summary>
        /// Returns the text of the button that was clicked and gives its Id.
        /// Returns an empty string when nothing is associated with the p.
        /// </summary>
        /// <param name="p">The click point.</param>
        /// <returns>The text of the hit button or an empty string.</returns>
        public string GetHitText(Point p, out string id) {
            id = string.Empty;
            if (m_HitList == null) return string.Empty;

            // Converts a control-relative point into the coordinates used while drawing, which
            // were relative to the text area.
            float pX = p.X + (this.VisibleTextArea.X - this.TextAreaBounds.X);
            float pY = p.Y + (this.VisibleTextArea.Y - this.TextAreaBounds.Y);

            // First match wins when buttons overlap.
            foreach (HitArea hr in m_HitList) {
                if (hr.Rect.Contains(pX, pY)) {
                    id = hr.Id;
                    return hr.Text;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Renders the known inputs as set by the user, erasing the surface first when requested.
        /// </summary>
        /// <param name="g">The graphics object to render on.</param>
        /// <param name="erase">Whether to clear the surface before rendering.</param>
        public void Render(Graphics g, bool erase) {
            // Hit areas from the previous render are discarded even when the input is empty.
            m_HitList = new List<HitArea>();
            m_VisibleTextArea = Rectangle.Empty;

            if (erase) g.Clear(m_BgColor);
            if (m_Input == null || m_Input == string.Empty) return;

            string aux = m_Input;

            // A leading "<ltr>" switches the whole line to left-to-right; elsewhere ltr only
            // affects the run.
            if (aux.StartsWith("<ltr>")) {
                aux = aux.Remove(0, 5);
                RightToLeft = RightToLeft.No;
            }
            else
                RightToLeft = RightToLeft.Yes;

            Region bakReg = null;
            if (m_TextAreaBounds != Rectangle.Empty) {
                bakReg = g.Clip;
                g.Clip = new Region(m_TextAreaBounds);
                g.TranslateTransform(m_TextAreaBounds.Left, m_TextAreaBounds.Top);
            }

            g.PageUnit = System.Drawing.GraphicsUnit.Display;
            // A copy: GenericTypographic is shared, and Mono's text boxes draw with it (with the
            // right-to-left flag and centred lines set here their text fell outside them).
            StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
            sf.LineAlignment = StringAlignment.Center;
            sf.Alignment = StringAlignment.Near;

            // move the text to the right if it's bidi to the left
            float left = 0;

            if (RightToLeft == RightToLeft.Yes) {
                sf.FormatFlags = sf.FormatFlags | StringFormatFlags.DirectionRightToLeft;
                // Right-to-left drawing starts at the right edge of the clip and moves left.
                left = g.ClipBounds.Width;
            }
            else {
                // clear the rtl flag
                sf.FormatFlags = sf.FormatFlags & ~(StringFormatFlags.DirectionRightToLeft);
            }

            // Must run after the layout setup and before drawing so every render starts from
            // default font and color.
            SetDefaults();

            // Text is vertically centered on one line; the markup does not wrap.
            float top = g.ClipBounds.Height / 2.0f;
            float visibleWidth = 0.0f;

            while (aux != "") {
                string before = "";
                string after = "";
                string attr = GetAttributeString(aux, ref before, ref after);

                PointF p = new PointF(left, top);
                SizeF size = Size.Empty;

                if (before != "") {
                    g.DrawString(before, m_Font, new SolidBrush(m_TextColor), p, sf);
                    // Without this flag trailing spaces would not be measured and the next run
                    // would overlap them.
                    sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    size = g.MeasureString(before, m_Font, p, sf);
                    if (RightToLeft == RightToLeft.Yes)
                        left -= size.Width;
                    else
                        left += size.Width;
                    visibleWidth += size.Width;
                }
                if (attr != null) {
                    if (attr.StartsWith("font")
                        || attr.StartsWith("btn")
                        || attr.StartsWith("/btn")) {

                        // The rectangle is vertically centered on the line like the drawn text;
                        // size is empty when no text preceded the
                        // tag.
                        RectangleF hit_rect = new RectangleF(new PointF(p.X, p.Y - size.Height / 2.0f), size);
                        ProcessSpecial(attr, before, hit_rect);
                    }
                    ProcessAttribute(attr, sf);
                }
                aux = after;
            }

            // The clip and transform are restored before the visible area is computed.
            if (m_TextAreaBounds != Rectangle.Empty) {
                m_VisibleTextArea = new Rectangle(m_TextAreaBounds.Location, m_TextAreaBounds.Size);
                g.Clip = bakReg;
                g.ResetTransform();
            }
            else {
                m_VisibleTextArea = Rectangle.Ceiling(g.ClipBounds);
            }

            int cutWidth = Convert.ToInt32(visibleWidth);
            // Narrows the visible area to the drawn width, e.g. 300 wide with 120 of text in
            // right-to-left mode gives X moved by 180 and width 120.
            if (cutWidth < m_VisibleTextArea.Width) {
                if (RightToLeft == RightToLeft.Yes)
                    m_VisibleTextArea.X += m_VisibleTextArea.Width - cutWidth;
                m_VisibleTextArea.Width = cutWidth;
            }
        }

        private static ColorConverter m_ColorConv;
        private HitArea m_Hit;
    }
}
