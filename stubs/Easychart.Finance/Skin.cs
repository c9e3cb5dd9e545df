// Stand-in for Easychart.Finance's skins: the colours, pens and fonts a chart is drawn with, and
// the pens of the formulas' lines, kept by name.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace Easychart.Finance
{
    public class PenMapper : ICloneable
    {
        public PenMapper(Color color)
            : this(color, 1)
        {
        }

        public PenMapper(Color color, float width)
        {
            Color = color;
            Width = width;
            DashStyle = DashStyle.Solid;
        }

        public Color Color { get; set; }
        public float Width { get; set; }
        public DashStyle DashStyle { get; set; }

        public Pen GetPen()
        {
            return new Pen(Color, Width) { DashStyle = DashStyle };
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class BrushMapper
    {
        public BrushMapper(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public Brush GetBrush()
        {
            return new SolidBrush(Color);
        }
    }

    /// <summary>The pens of one formula's lines.</summary>
    public class PenMapperList : List<PenMapper>, ICloneable
    {
        public void AddNullValues(int count)
        {
            for (int i = 0; i < count; i++)
                Add(null);
        }

        public object Clone()
        {
            var list = new PenMapperList();
            foreach (PenMapper p in this)
                list.Add(p == null ? null : (PenMapper)p.Clone());
            return list;
        }
    }

    /// <summary>The pens of an area's formulas.</summary>
    public class PenMapperPackage : List<PenMapperList>
    {
    }

    /// <summary>The pens of the areas' formulas.</summary>
    public class FormulaPenMapperCollection : List<PenMapperPackage>
    {
        public PenMapper GetPen(int area, int formula, int line)
        {
            if (area >= Count || formula >= this[area].Count || this[area][formula] == null || line >= this[area][formula].Count)
                return null;
            return this[area][formula][line];
        }
    }

    /// <summary>The pens of formulas by their names.</summary>
    public class FormulaColorDictionary : Dictionary<string, PenMapperList>
    {
        public FormulaColorDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class FormulaBack
    {
        public BrushMapper BackGround { get; set; } = new BrushMapper(Color.WhiteSmoke);
        public PenMapper TopPen { get; set; } = new PenMapper(Color.Black);
        public PenMapper BottomPen { get; set; } = new PenMapper(Color.Black);
        public PenMapper LeftPen { get; set; } = new PenMapper(Color.Black);
        public PenMapper RightPen { get; set; } = new PenMapper(Color.Black);
        public int FrameWidth { get; set; } = 1;
        public Color FrameColor { get; set; } = Color.Black;
    }

    public class FormulaTick
    {
        public PenMapper LinePen { get; set; } = new PenMapper(Color.LightGray) { DashStyle = DashStyle.Dot };
    }

    /// <summary>The label of the cursor's value on an axis.</summary>
    public class FormulaLabel : ICloneable
    {
        public FormulaLabel(Color textColor, Color backColor, Color frameColor)
        {
            TextColor = textColor;
            BackColor = backColor;
            FrameColor = frameColor;
        }

        public Color TextColor { get; set; }
        public Color BackColor { get; set; }
        public Color FrameColor { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>The date formats of the X axis' labels, from the shortest cycle to the longest.</summary>
    public class XFormatCollection : List<string>
    {
        public static XFormatCollection Default
        {
            get { return new XFormatCollection { "HH:mm", "dd/MM", "MM/yy", "yyyy" }; }
        }
    }

    public class FormulaAxis
    {
        public FormulaBack Back { get; set; } = new FormulaBack();
        public BrushMapper LabelBrush { get; set; } = new BrushMapper(Color.Black);
        public Font LabelFont { get; set; } = SystemFonts.DefaultFont;
        public FormulaTick MajorTick { get; set; } = new FormulaTick();
        public FormulaLabel CursorLabel { get; set; } = new FormulaLabel(Color.Black, Color.White, Color.Black);
    }

    public class FormulaAxisX : FormulaAxis
    {
    }

    public class FormulaAxisY : FormulaAxis
    {
        public int Width { get; set; } = 60;
        public FormulaBack MultiplyBack { get; set; } = new FormulaBack();
        public BrushMapper MultiplylabelBrush { get; set; } = new BrushMapper(Color.Black);
        public Font MultiplylabelFont { get; set; } = SystemFonts.DefaultFont;
    }

    public class FormulaSkin
    {
        static readonly Dictionary<string, FormulaSkin> m_Skins = new Dictionary<string, FormulaSkin>(StringComparer.OrdinalIgnoreCase);

        public FormulaSkin(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public FormulaBack Back { get; set; } = new FormulaBack();
        public FormulaAxisX AxisX { get; set; } = new FormulaAxisX();
        public FormulaAxisY AxisY { get; set; } = new FormulaAxisY();
        public BrushMapper NameBrush { get; set; } = new BrushMapper(Color.Black);
        public Font NameFont { get; set; } = SystemFonts.DefaultFont;
        public Color[] Colors { get; set; } = { Color.Blue, Color.Red, Color.Fuchsia, Color.DarkGray, Color.Maroon, Color.DarkGreen };
        public PenMapper[] BarPens { get; set; } = { new PenMapper(Color.Green), new PenMapper(Color.Black), new PenMapper(Color.Red) };
        public BrushMapper[] BarBrushes { get; set; } = { new BrushMapper(Color.Green), new BrushMapper(Color.Black), new BrushMapper(Color.Red) };
        public PenMapper AreaSelectedPen { get; set; } = new PenMapper(Color.Blue, 2);
        public PenMapper CursorPen { get; set; } = new PenMapper(Color.Gray);
        public PenMapper Gradient1 { get; set; }
        public PenMapper Gradient2 { get; set; }
        public XFormatCollection AllXFormats { get; set; } = XFormatCollection.Default;
        public FormulaColorDictionary FormulaColors { get; set; } = new FormulaColorDictionary();
        public PenMapper StatisticForeColor { get; set; }
        public PenMapper StatisticFrameColor { get; set; }
        public BrushMapper[] StatisticRowBrushes { get; set; }
        public BrushMapper StatisticTitleBrush { get; set; }
        public PenMapper StatisticTransparentColor { get; set; }
        public PenMapper StatisticTransparentBackColor { get; set; }
        public BrushMapper BackgroundTextColor { get; set; } = new BrushMapper(Color.Gray);
        public Font BackgroundTextFont { get; set; } = SystemFonts.DefaultFont;

        public static void AddSkin(FormulaSkin skin)
        {
            lock (m_Skins)
                m_Skins[skin.Name] = skin;
        }

        public static FormulaSkin GetSkinByName(string name)
        {
            lock (m_Skins)
            {
                FormulaSkin skin;
                return name != null && m_Skins.TryGetValue(name, out skin) ? skin : new FormulaSkin(name);
            }
        }

        /// <summary>The file a skin is kept in, in the skins' folder (FormulaHelper.SkinRoot).</summary>
        public static string GetSkinFile(string name)
        {
            return Path.Combine(FormulaHelper.SkinRoot ?? "", name + ".xml");
        }

        public static void RemoveSkin(string name)
        {
            lock (m_Skins)
                m_Skins.Remove(name);
            string file = GetSkinFile(name);
            if (File.Exists(file))
                File.Delete(file);
        }
    }
}
