/*
 * Holds the colour values used for drawing the GUI: highlight and border colours for buttons and
 * focus, and a palette of named colours offered for selection. SelectableColors and its name list
 * are read together by index, with the names shifted by one because of extra entries at both ends,
 * and WebColorsNames lists names of standard colours. ColorEquals compares colours by their red,
 * green and blue parts only, and GrayScaleAttributes supplies a shared, lazily built setting that
 * draws bitmaps in gray.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace Lanralin.UI
{
	/// <summary>
	/// Every member is static, so all controls share one set of values, and the fields are not
	/// readonly, so any code in the assembly can reassign them.
	/// </summary>
	public class CustomColors
	{
		// Custom Colors and Controls for GUI

		static internal Color ButtonHoverLight = Color.FromArgb(255, 240, 207); //FFF0CF
		/// <summary>
		/// Paired with ButtonHoverLight, apparently as the two ends of the hover colour; the code
		/// here only defines the values and does not draw.
		/// </summary>
		static internal Color ButtonHoverDark = Color.FromArgb(249, 179, 48); //F9B330
		static internal Color SelectedAndHover = Color.FromArgb(254, 128, 62); //FE803E
		static internal Color ButtonBorder = Color.FromArgb(172, 168, 153); //ACA899
		static internal Color FocusDashedBorder = Color.FromArgb(83, 87, 102); //535766
		/// <summary>
		/// Has the same RGB value as DarkBlue in the palette, so ColorEquals treats the two as
		/// equal.
		/// </summary>
		static internal Color SelectedBorder = Color.FromArgb(0, 0, 128); //000080
		static internal Color ColorPickerBackgroundDocked = Color.FromArgb(248, 248, 248); //F8F8F8

		#region less important
		/// <summary>
		/// Black, Green, Teal, Blue, Red and White come from the named System.Drawing colours, so
		/// Color == reports them unequal to the same RGB built with FromArgb, while ColorEquals
		/// reports them equal.
		/// </summary>
		static internal Color Black = System.Drawing.Color.Black;
		static internal Color Brown = Color.FromArgb(153, 51, 0); //993300
		static internal Color OliveGreen = Color.FromArgb(51, 51, 0); //333300
		static internal Color DarkGreen = Color.FromArgb(0, 51, 0); //003300
		static internal Color DarkTeal = Color.FromArgb(0, 51, 102); //003366
		static internal Color DarkBlue = Color.FromArgb(0, 0, 128); //000080
		static internal Color Indigo = Color.FromArgb(51, 51, 153); //333399
		static internal Color Gray80 = Color.FromArgb(51, 51, 51); //333333
		static internal Color DarkRed = Color.FromArgb(128, 0, 0); //800000
		static internal Color Orange = Color.FromArgb(255, 102, 0); //FF6600
		static internal Color DarkYellow = Color.FromArgb(128, 128, 0); //808000
		static internal Color Green = System.Drawing.Color.Green;
		static internal Color Teal = System.Drawing.Color.Teal;
		static internal Color Blue = System.Drawing.Color.Blue;
		static internal Color BlueGray = Color.FromArgb(102, 102, 153); //666699
		static internal Color Gray50 = Color.FromArgb(128, 128, 128); //808080
		static internal Color Red = System.Drawing.Color.Red;
		static internal Color LightOrange = Color.FromArgb(255, 153, 0); //FF9900
		static internal Color Lime = Color.FromArgb(153, 204, 0); //99CC00
		static internal Color SeaGreen = Color.FromArgb(51, 153, 102); //339966
		static internal Color Aqua = Color.FromArgb(51, 204, 204); //33CCCC
		static internal Color LightBlue = Color.FromArgb(51, 102, 255); //3366FF
		static internal Color Violet = Color.FromArgb(128, 0, 128); //800080
		static internal Color Gray40 = Color.FromArgb(153, 153, 153); //999999
		static internal Color Pink = Color.FromArgb(255, 0, 255); //FF00FF
		static internal Color Gold = Color.FromArgb(255, 204, 0); //FFCC00
		static internal Color Yellow = Color.FromArgb(255, 255, 0); //FFFF00
		static internal Color BrightGreen = Color.FromArgb(0, 255, 0); //00FF00
		static internal Color Turquoise = Color.FromArgb(0, 255, 255); //00FFFF
		static internal Color SkyBlue = Color.FromArgb(0, 204, 255); //00CCFF
		static internal Color Plum = Color.FromArgb(153, 51, 102); //993366
		static internal Color Gray25 = Color.FromArgb(192, 192, 192); //C0C0C0
		static internal Color Rose = Color.FromArgb(255, 153, 204); //FF99CC
		static internal Color Tan = Color.FromArgb(255, 204, 153); //FFCC99
		static internal Color LightYellow = Color.FromArgb(255, 255, 153); //FFFF99
		static internal Color LightGreen = Color.FromArgb(204, 255, 204); //CCFFCC
		static internal Color LightTurquoise = Color.FromArgb(204, 255, 255); //CCFFFF
		static internal Color PaleBlue = Color.FromArgb(153, 204, 255); //99CCFF
		static internal Color Lavender = Color.FromArgb(204, 153, 255); //CC99FF
		static internal Color White = System.Drawing.Color.White;

		/// <summary>
		/// Static fields are initialized in textual order, so every colour used here must be
		/// declared above this array or it would be copied in as an empty Color. Color is a struct,
		/// so the array holds copies, and reassigning a field such as Black later does not change
		/// SelectableColors[0]. The array has 40 entries, eight rows of five.
		/// </summary>
		static internal Color[] SelectableColors = new Color[]
		{
            Black, Brown, OliveGreen, DarkGreen, DarkTeal,
            DarkBlue, Indigo, Gray80, DarkRed, Orange,
            DarkYellow, Green, Teal, Blue, BlueGray,
            Gray50, Red, LightOrange, Lime, SeaGreen,
            Aqua, LightBlue, Violet, Gray40, Pink,
            Gold, Yellow, BrightGreen, Turquoise, SkyBlue,
            Plum, Gray25, Rose, Tan, LightYellow,
            LightGreen, LightTurquoise, PaleBlue, Lavender, White
		};

		/// <summary>
		/// The list has 42 entries, the 40 colours plus "Auto Color" first and "More Colors" last,
		/// so SelectableColors[i] is named by entry i + 1. For example, SelectableColors[0] is
		/// Black and entry 1 here is "Black", while entry 0 matches no colour.
		/// </summary>
		static internal string[] SelectableColorsNames = new string[]
		{
            "Auto Color","Black","Brown", "Olive Green", "Dark Green", "Dark Teal",
            "Dark Blue", "Indigo", "Gray-80%", "Dark Red", "Orange",
            "Dark Yellow", "Green", "Teal", "Blue", "Blue-Gray",
            "Gray-50%", "Red", "Light Orange", "Lime", "Sea Green",
            "Aqua", "Light Blue", "Violet", "Gray-40%", "Pink",
            "Gold", "Yellow", "Bright Green", "Turquoise", "Sky Blue",
            "Plum", "Gray-25%", "Rose", "Tan", "Light Yellow",
            "Light Green", "Light Turquoise", "Pale Blue", "Lavender", "White","More Colors"
		};
		/// <summary>
		/// Ends with "More Colors", which is not a colour name, so code turning these strings into
		/// colours must handle that last entry separately.
		/// </summary>
		static internal string[] WebColorsNames = new string[]
		{
            "Black", "Navy", "DarkBlue", "MidnightBlue", "SlateBlue",
            "MediumBlue", "Indigo", "DarkSlateBlue", "Blue", "DeepSkyBlue",
            "DodgerBlue", "RoyalBlue", "SteelBlue", "CornflowerBlue", "LightBlue",
            "SkyBlue", "PaleTurquoise", "LightSkyBlue", "PowderBlue", "LightSteelBlue",
            "DarkGreen", "Green", "ForestGreen", "Teal", "DarkCyan",
            "SeaGreen", "MediumSeaGreen", "DarkTurquoise", "CadetBlue", "LightSeaGreen",
            "Aqua", "Aquamarine", "Cyan", "Turquoise", "MediumSpringGreen",
            "Lime", "Chartreuse", "SpringGreen", "DarkSeaGreen", "LightGreen",
            "PaleGreen", "LawnGreen", "YellowGreen", "GreenYellow", "MediumAquamarine",
            "MediumTurquoise", "LimeGreen", "DarkOliveGreen", "OliveDrab", "Olive",
            "DarkSlateGray", "DimGray", "LightSlateGray", "SlateGray", "Gray",
            "DarkGray", "LightGray", "Silver", "Gainsboro", "LightCyan",
            "DarkMagenta", "Purple", "DarkOrchid", "DarkViolet", "BlueViolet",
            "MediumSlateBlue", "MediumPurple", "MediumOrchid", "Fuchsia", "Magenta",
            "Violet", "Orchid", "Plum", "HotPink", "LightPink",
            "Salmon", "LightCoral", "DeepPink", "Pink", "PaleVioletRed",
            "Maroon", "DarkRed", "SaddleBrown", "Sienna", "Brown",
            "Firebrick", "Chocolate", "RosyBrown", "DarkGoldenrod", "Peru",
            "OrangeRed", "Red", "Crimson", "MediumVioletRed", "IndianRed",
            "DarkOrange", "Coral", "Goldenrod", "DarkKhaki", "Tan",
            "Tomato", "DarkSalmon", "Orange", "BurlyWood", "SandyBrown",
            "Thistle", "LightSalmon", "PeachPuff", "NavajoWhite", "MistyRose",
            "Yellow", "Khaki", "Gold", "Wheat", "Moccasin",
            "White", "Bisque", "BlanchedAlmond", "AliceBlue", "LightYellow",
            "Honeydew", "Ivory", "Lavender", "LavenderBlush", "SeaShell",
            "AntiqueWhite", "Azure", "WhiteSmoke", "FloralWhite", "Cornsilk",
            "Beige", "GhostWhite", "LemonChiffon", "LightGoldenrodYellow", "Linen",
            "MintCream", "OldLace", "PaleGoldenrod", "PapayaWhip", "Snow", "More Colors"
		};
		#endregion
		/// <summary>
		/// Alpha is ignored, so a fully transparent red built with FromArgb(0, 255, 0, 0) counts as
		/// equal to Red, and so does a colour with the same RGB but a different name.
		/// </summary>
		internal static bool ColorEquals(Color color1, Color color2)
		{
			if (color1.R == color2.R && color1.G == color2.G && color1.B == color2.B)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Created on first read of GrayScaleAttributes and then kept, so every caller shares one
		/// instance.
		/// </summary>
		private static ImageAttributes grayScaleAttributes;
		public static ImageAttributes GrayScaleAttributes
		{
			get {
				if(grayScaleAttributes == null) {
					ColorMatrix grayScaleMatrix = new ColorMatrix();
					// With all nine entries of the top-left 3x3 block set to one third, each
					// output channel becomes the mean of R, G and B, so pure red (255, 0, 0)
					// becomes (85, 85, 85). The alpha row and column keep the identity values of a
					// new ColorMatrix, so transparency is unchanged.
					grayScaleMatrix.Matrix00 = 0.33333334f;
					grayScaleMatrix.Matrix01 = 0.33333334f;
					grayScaleMatrix.Matrix02 = 0.33333334f;
					grayScaleMatrix.Matrix10 = 0.33333334f;
					grayScaleMatrix.Matrix11 = 0.33333334f;
					grayScaleMatrix.Matrix12 = 0.33333334f;
					grayScaleMatrix.Matrix20 = 0.33333334f;
					grayScaleMatrix.Matrix21 = 0.33333334f;
					grayScaleMatrix.Matrix22 = 0.33333334f;

					// Registering the matrix for ColorAdjustType.Bitmap limits the gray conversion
					// to bitmap images drawn with these attributes.
					grayScaleAttributes = new ImageAttributes();
					// set the color(s) to convert
					grayScaleAttributes.SetColorMatrix(grayScaleMatrix,
						ColorMatrixFlag.Default,
						ColorAdjustType.Bitmap);
				}
				return grayScaleAttributes;
			}
		}

	}
}
