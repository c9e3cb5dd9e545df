// Stand-in for Easychart.Finance's chart model: the bars of a symbol in a cycle, areas stacked
// top to bottom (the first is the main area), each holding formulas and the lines they gave, the
// visible range of bars, and the mapping between bars/values and the pixels they are drawn at.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using Easychart.Finance.DataProvider;

namespace Easychart.Finance
{
    public enum ScaleType { Linear, Normal, Log, Logarithmic, SquareRoot }
    /// <summary>How the main bars are drawn: candles, or a line of the closes (the chart's callers name each kind in
    /// several ways, one value a kind), or a polygon.</summary>
    public enum StockRenderType
    {
        Candle, CandleStick = Candle, CANDLE_RENDER = Candle, ST_CANDLE = Candle,
        Line, Bar = Line, LINE_RENDER = Line, ST_LINE = Line,
        Polygon
    }
    public enum StickRenderType { Histogram, Column, ThickColumn, SingleLine, ThickLine, Bar, HighLow }
    public enum MainTransformType { Default, Normal, Full, FormulaValues, NominalValue, Percent, RelativeToStart, ToFirstInView }
    public enum ChartErrorStatus { OK, NoData, Error }

    /// <summary>A point of the chart: X is the bar's date (OLE Automation), Y the value.</summary>
    public class ObjectPoint
    {
        public ObjectPoint()
        {
        }

        public ObjectPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class NativePaintArgs : EventArgs
    {
        public NativePaintArgs(Graphics graphics, Rectangle rect)
        {
            Graphics = graphics;
            ClipRectangle = rect;
        }

        public Graphics Graphics { get; private set; }
        public Rectangle ClipRectangle { get; private set; }
    }

    public delegate void NativePaintHandler(object sender, NativePaintArgs e);

    public class ViewChangedArgs : EventArgs
    {
        public ViewChangedArgs(int startBar, int endBar)
        {
            StartBar = startBar;
            EndBar = endBar;
        }

        public int StartBar { get; private set; }
        public int EndBar { get; private set; }
    }

    public delegate void ViewChangedHandler(object sender, ViewChangedArgs e);

    /// <summary>What is at a point of the chart.</summary>
    public class FormulaHitInfo
    {
        public FormulaArea Area { get; set; }
        public FormulaAxisX AxisX { get; set; }
        public FormulaAxisY AxisY { get; set; }
        public FormulaBase Formula { get; set; }
        public FormulaData Data { get; set; }
        public int CursorPos { get; set; } = -1;
    }

    public class FormulaArea
    {
        public FormulaArea(double percent)
        {
            Percent = percent;
        }

        public List<FormulaBase> Formulas { get; } = new List<FormulaBase>();
        public List<FormulaData> FormulaDataArray { get; } = new List<FormulaData>();
        public FormulaAxisY AxisY { get; set; } = new FormulaAxisY();
        public FormulaAxisX AxisX { get; set; } = new FormulaAxisX();
        public bool Selected { get; set; }
        public FormulaBase SelectedFormula { get; set; }
        public FormulaData SelectedData { get; set; }
        public double Percent { get; set; }
        public bool SecondAxisY { get; set; }
        public FormulaBack Back { get; set; }
        public Brush NameBrush { get; set; }

        /// <summary>Where the area is drawn, without its Y axis.</summary>
        public Rectangle Rect { get; internal set; }
        public double MinY { get; internal set; } = double.NaN;
        public double MaxY { get; internal set; } = double.NaN;
        internal bool PercentView;
        internal double PercentBase = double.NaN;

        /// <summary>The value drawn for a value of a line: a percent of the base in a percent view.</summary>
        internal double Shown(double v)
        {
            return PercentView && !double.IsNaN(PercentBase) && PercentBase != 0 ? (v / PercentBase - 1) * 100 : v;
        }

        public float ValueToY(double v)
        {
            double min = MinY, max = MaxY;
            if (double.IsNaN(min) || max <= min)
                return Rect.Top + Rect.Height / 2f;
            return (float)(Rect.Bottom - (Shown(v) - min) / (max - min) * Rect.Height);
        }

        public double YToValue(float y)
        {
            if (double.IsNaN(MinY) || MaxY <= MinY)
                return double.NaN;
            double shown = MinY + (Rect.Bottom - y) / Rect.Height * (MaxY - MinY);
            return PercentView && !double.IsNaN(PercentBase) ? (shown / 100 + 1) * PercentBase : shown;
        }
    }

    public class FormulaChart
    {
        DateTime m_StartTime, m_EndTime;
        int m_StartBar, m_EndBar = -1;

        public List<FormulaArea> Areas { get; } = new List<FormulaArea>();

        public FormulaArea MainArea
        {
            get { return Areas.Count > 0 ? Areas[0] : null; }
        }

        public FormulaArea SelectedArea { get; set; }
        public IDataProvider DataProvider { get; internal set; }
        public DataCycle DataCycle { get; internal set; } = new DataCycle();
        public ChartErrorStatus ErrorStatus { get; internal set; } = ChartErrorStatus.NoData;

        /// <summary>The value the main area's percent view is counted from (NaN: the first bar's close).</summary>
        public double RefValue { get; set; } = double.NaN;

        public Rectangle Rect { get; internal set; }
        public double ColumnWidth { get; internal set; } = 7;
        public double ColumnPercent { get; set; } = 0.6;
        public bool ThickBars { get; set; }
        public bool SelectDrawEveryPoint { get; set; }
        public bool ShowXAxisInLastArea { get; set; } = true;
        public bool FixedTimeDataCycleColumn { get; set; }
        public Image FollowBarsImag { get; set; }
        public int XAxisHeight { get; set; } = 18;

        public double CandleWidth
        {
            get { return ColumnWidth * ColumnPercent; }
        }

        public int StartBar
        {
            get { return m_StartBar; }
        }

        public int EndBar
        {
            get { return m_EndBar; }
        }

        public DateTime StartTime
        {
            get { return m_StartTime; }
        }

        public DateTime EndTime
        {
            get { return m_EndTime; }
        }

        double[] Dates
        {
            get { return DataProvider == null ? new double[0] : DataProvider["DATE"]; }
        }

        /// <summary>The visible bars, from the view's times (MinValue: up to the last bar, or a screenful).</summary>
        internal void SetView(DateTime start, DateTime end, int afterBars, int width)
        {
            int count = Dates.Length;
            int fit = Math.Max(10, width / 8);
            m_EndBar = end == DateTime.MinValue ? count - 1 + afterBars : DateToIndex(end);
            m_StartBar = start == DateTime.MinValue ? Math.Max(0, m_EndBar - fit + 1) : DateToIndex(start);
            if (m_StartBar > m_EndBar)
                m_StartBar = m_EndBar;
            m_StartTime = IndexToDate(Math.Max(0, m_StartBar));
            m_EndTime = IndexToDate(m_EndBar);
        }

        internal void SetViewBars(int start, int end)
        {
            m_StartBar = Math.Max(0, start);
            m_EndBar = Math.Max(m_StartBar, end);
            m_StartTime = IndexToDate(m_StartBar);
            m_EndTime = IndexToDate(m_EndBar);
        }

        public int GetTotalBars()
        {
            return m_EndBar - m_StartBar + 1;
        }

        #region Dates and bars

        /// <summary>The bar of a date: the last bar at or before it (0 before the first).</summary>
        public int DateToIndex(double date)
        {
            double[] dates = Dates;
            if (dates.Length == 0)
                return 0;
            if (date > dates[dates.Length - 1])
                return dates.Length - 1 + CountBars(DateTime.FromOADate(dates[dates.Length - 1]), DateTime.FromOADate(date));
            int i = Array.BinarySearch(dates, date);
            if (i < 0)
                i = ~i - 1;
            return Math.Max(0, i);
        }

        public int DateToIndex(DateTime date)
        {
            return DateToIndex(date.ToOADate());
        }

        int CountBars(DateTime from, DateTime to)
        {
            int n = 0;
            for (DateTime t = from; n < 100000; n++)
            {
                t = DataCycle.Add(t, 1);
                if (t > to)
                    break;
            }
            return n;
        }

        /// <summary>The date of a bar; bars after the last one follow the cycle.</summary>
        public double IndexToDoubleDate(int index)
        {
            double[] dates = Dates;
            if (dates.Length == 0)
                return DateTime.Today.ToOADate();
            if (index < 0)
                return dates[0];
            if (index < dates.Length)
                return dates[index];
            return DataCycle.Add(DateTime.FromOADate(dates[dates.Length - 1]), index - dates.Length + 1).ToOADate();
        }

        public DateTime IndexToDate(int index)
        {
            return DateTime.FromOADate(IndexToDoubleDate(index));
        }

        public DateTime AddBarsToDate(DateTime date, int bars, DataCycle cycle)
        {
            return cycle.Add(date, bars);
        }

        /// <summary>A column (OPEN, HIGH, LOW, CLOSE, VOLUME) of the bar of a date.</summary>
        public double GetPriceAt(DateTime date, string column)
        {
            if (DataProvider == null)
                return double.NaN;
            double[] values = DataProvider[column];
            int i = DateToIndex(date);
            return i >= 0 && i < values.Length ? values[i] : double.NaN;
        }

        #endregion

        #region Pixels

        public float BarToX(int bar)
        {
            return (float)(Rect.Left + (bar - m_StartBar + 0.5) * ColumnWidth);
        }

        public int XToBar(float x)
        {
            return m_StartBar + (int)Math.Floor((x - Rect.Left) / ColumnWidth);
        }

        /// <summary>The pixel of a bar's value in the main area.</summary>
        public PointF GetPointAt(int bar, double value)
        {
            return new PointF(BarToX(bar), MainArea == null ? 0 : MainArea.ValueToY(value));
        }

        public PointF GetPointAt(DateTime date, double value)
        {
            return GetPointAt(DateToIndex(date), value);
        }

        FormulaArea AreaAt(int y)
        {
            return Areas.FirstOrDefault(a => y >= a.Rect.Top && y <= a.Rect.Bottom + (a == Areas.Last() ? XAxisHeight : 0));
        }

        /// <summary>The bar's date and the value at a pixel.</summary>
        public ObjectPoint GetValueFromPos(float x, float y)
        {
            FormulaArea area = AreaAt((int)y) ?? MainArea;
            return new ObjectPoint(IndexToDoubleDate(XToBar(x)), area == null ? double.NaN : area.YToValue(y));
        }

        public FormulaHitInfo GetHitInfo(float x, float y)
        {
            var info = new FormulaHitInfo();
            info.Area = AreaAt((int)y);
            if (info.Area == null)
                return info;
            info.CursorPos = XToBar(x);
            if (x > info.Area.Rect.Right)
                info.AxisY = info.Area.AxisY;
            else if (y > info.Area.Rect.Bottom)
                info.AxisX = info.Area.AxisX;
            else
            {
                // The nearest line at the bar, within 5 pixels.
                float best = 5;
                foreach (FormulaData data in info.Area.FormulaDataArray)
                {
                    if (info.CursorPos < 0 || info.CursorPos >= data.Length || double.IsNaN(data[info.CursorPos]))
                        continue;
                    float d = Math.Abs(info.Area.ValueToY(data[info.CursorPos]) - y);
                    if (data.OHLC != null && info.CursorPos < data.OHLC[1].Length)
                    {
                        float top = info.Area.ValueToY(data.OHLC[1][info.CursorPos]), bottom = info.Area.ValueToY(data.OHLC[2][info.CursorPos]);
                        if (y >= top && y <= bottom)
                            d = 0;
                    }
                    if (d <= best)
                    {
                        best = d;
                        info.Data = data;
                        info.Formula = data.ParentFormula;
                    }
                }
            }
            return info;
        }

        public void SetAreaPercent(string percents)
        {
            string[] parts = (percents ?? "").Split(';');
            for (int i = 0; i < parts.Length && i < Areas.Count; i++)
            {
                double p;
                if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out p) && p > 0)
                    Areas[i].Percent = p;
            }
        }

        #endregion

        #region Drawing

        /// <summary>The areas' places and ranges, for a size.</summary>
        internal void Layout(Rectangle rect, int axisYWidth)
        {
            Rect = new Rectangle(rect.Left, rect.Top, Math.Max(1, rect.Width - axisYWidth), rect.Height);
            int bars = Math.Max(1, GetTotalBars());
            ColumnWidth = Math.Max(1.0, (double)Rect.Width / bars);
            double total = Areas.Sum(a => a.Percent);
            int top = rect.Top, height = Math.Max(1, rect.Height - XAxisHeight);
            for (int i = 0; i < Areas.Count; i++)
            {
                FormulaArea area = Areas[i];
                int h = total > 0 ? (int)(height * area.Percent / total) : height;
                int axis = !ShowXAxisInLastArea && i < Areas.Count - 1 ? XAxisHeight : 0;
                area.Rect = new Rectangle(Rect.Left, top, Rect.Width, Math.Max(1, h - axis));
                area.AxisY.Width = axisYWidth;
                top += h;
                SetRange(area);
            }
        }

        void SetRange(FormulaArea area)
        {
            area.PercentBase = double.NaN;
            if (area.PercentView)
            {
                FormulaData first = area.FormulaDataArray.FirstOrDefault();
                area.PercentBase = !double.IsNaN(RefValue) ? RefValue
                    : first != null && m_StartBar < first.Length ? first[Math.Max(0, m_StartBar)] : double.NaN;
            }
            double min = double.MaxValue, max = double.MinValue;
            foreach (FormulaData data in area.FormulaDataArray)
            {
                if (data.RenderType == FormulaRenderType.Image || (data.ParentFormula != null && data.ParentFormula.IgnoreOnAxisYScale))
                    continue;
                double[][] series = data.OHLC != null ? new[] { data.OHLC[1], data.OHLC[2] } : new[] { data.Data };
                foreach (double[] s in series)
                    for (int i = Math.Max(0, m_StartBar); i <= m_EndBar && i < s.Length; i++)
                    {
                        double v = area.Shown(s[i]);
                        if (double.IsNaN(v) || double.IsInfinity(v))
                            continue;
                        min = Math.Min(min, v);
                        max = Math.Max(max, v);
                    }
                if (data.RenderType == FormulaRenderType.Stick && min > 0)
                    min = 0;
            }
            if (min > max)
            {
                area.MinY = area.MaxY = double.NaN;
                return;
            }
            double pad = max > min ? (max - min) * 0.05 : Math.Max(Math.Abs(max) * 0.05, 1);
            area.MinY = min - pad;
            area.MaxY = max + pad;
        }

        internal void Draw(Graphics g, FormulaSkin skin, FormulaPenMapperCollection pens, StockRenderType stockType, string axisYFormat)
        {
            Font font = skin.AxisY.LabelFont;
            for (int a = 0; a < Areas.Count; a++)
            {
                FormulaArea area = Areas[a];
                Rectangle r = area.Rect;
                using (Brush back = (area.Back ?? skin.Back).BackGround.GetBrush())
                    g.FillRectangle(back, r);
                DrawAxisY(g, skin, area, axisYFormat);
                int colour = 0;
                for (int d = 0; d < area.FormulaDataArray.Count; d++)
                {
                    FormulaData data = area.FormulaDataArray[d];
                    int formula = area.Formulas.IndexOf(data.ParentFormula);
                    int line = area.FormulaDataArray.Where(x => x.ParentFormula == data.ParentFormula).ToList().IndexOf(data);
                    PenMapper pm = pens == null ? null : pens.GetPen(a, Math.Max(0, formula), Math.Max(0, line));
                    Color c = pm != null ? pm.Color : skin.Colors[colour++ % skin.Colors.Length];
                    DrawData(g, skin, area, data, c, stockType);
                }
                using (Pen frame = (area.Selected ? skin.AreaSelectedPen : skin.Back.TopPen).GetPen())
                    g.DrawRectangle(frame, r.Left, r.Top, r.Width - 1, r.Height - 1);
                using (Brush name = skin.NameBrush.GetBrush())
                    g.DrawString(string.Join("  ", area.Formulas.Select(f => f.Name)), skin.NameFont, area.NameBrush ?? name, r.Left + 2, r.Top + 2);
            }
            DrawAxisX(g, skin);
        }

        void DrawData(Graphics g, FormulaSkin skin, FormulaArea area, FormulaData data, Color color, StockRenderType stockType)
        {
            var old = g.Clip;
            g.SetClip(area.Rect);
            bool candles = data.OHLC != null && stockType == StockRenderType.Candle;
            float w = (float)Math.Max(1, CandleWidth);
            var points = new List<PointF>();
            for (int i = Math.Max(0, m_StartBar); i <= m_EndBar && i < data.Length; i++)
            {
                double v = data[i];
                if (double.IsNaN(v))
                    continue;
                float x = BarToX(i), y = area.ValueToY(v);
                if (data.RenderType == FormulaRenderType.Image)
                {
                    if (data.Image != null)
                        g.DrawImage(data.Image, x - data.Image.Width / 2f,
                            data.VAlign == VerticalAlign.Bottom ? area.Rect.Bottom - data.Image.Height : y - data.Image.Height / 2f);
                }
                else if (data.RenderType == FormulaRenderType.Stick)
                {
                    using (Brush b = new SolidBrush(color))
                        g.FillRectangle(b, x - w / 2, Math.Min(y, area.ValueToY(0)), w, Math.Abs(area.ValueToY(0) - y));
                }
                else if (candles)
                {
                    double o = data.OHLC[0][i], h = data.OHLC[1][i], l = data.OHLC[2][i];
                    int kind = v > o ? 0 : v == o || double.IsNaN(o) ? 1 : 2;
                    using (Pen p = skin.BarPens[Math.Min(kind, skin.BarPens.Length - 1)].GetPen())
                    using (Brush b = skin.BarBrushes[Math.Min(kind, skin.BarBrushes.Length - 1)].GetBrush())
                    {
                        if (!double.IsNaN(h) && !double.IsNaN(l))
                            g.DrawLine(p, x, area.ValueToY(h), x, area.ValueToY(l));
                        float yo = double.IsNaN(o) ? y : area.ValueToY(o);
                        g.FillRectangle(b, x - w / 2, Math.Min(y, yo), w, Math.Max(1, Math.Abs(y - yo)));
                        g.DrawRectangle(p, x - w / 2, Math.Min(y, yo), w, Math.Max(1, Math.Abs(y - yo)));
                    }
                }
                else
                    points.Add(new PointF(x, y));
            }
            if (points.Count > 1)
                using (Pen p = new Pen(color, area.SelectedData == data ? 2 : 1))
                {
                    p.LineJoin = LineJoin.Round;
                    g.DrawLines(p, points.ToArray());
                }
            g.Clip = old;
        }

        void DrawAxisY(Graphics g, FormulaSkin skin, FormulaArea area, string format)
        {
            var r = new Rectangle(area.Rect.Right, area.Rect.Top, area.AxisY.Width, area.Rect.Height);
            using (Brush back = skin.AxisY.Back.BackGround.GetBrush())
                g.FillRectangle(back, r);
            if (double.IsNaN(area.MinY))
                return;
            int ticks = Math.Max(1, area.Rect.Height / 30);
            using (Brush label = skin.AxisY.LabelBrush.GetBrush())
            using (Pen grid = skin.AxisY.MajorTick.LinePen.GetPen())
                for (int i = 0; i <= ticks; i++)
                {
                    double shown = area.MinY + (area.MaxY - area.MinY) * i / ticks;
                    float y = (float)(area.Rect.Bottom - (double)area.Rect.Height * i / ticks);
                    g.DrawLine(grid, area.Rect.Left, y, area.Rect.Right, y);
                    string text = area.PercentView ? shown.ToString("0.##") + "%" : shown.ToString(string.IsNullOrEmpty(format) ? "0.##" : format);
                    g.DrawString(text, skin.AxisY.LabelFont, label, r.Left + 2, y - skin.AxisY.LabelFont.Height / 2f);
                }
        }

        void DrawAxisX(Graphics g, FormulaSkin skin)
        {
            if (Areas.Count == 0)
                return;
            var r = new Rectangle(Rect.Left, Areas.Last().Rect.Bottom, Rect.Width, XAxisHeight);
            using (Brush back = skin.AxisX.Back.BackGround.GetBrush())
                g.FillRectangle(back, r);
            bool intraday = DataCycle.CycleBase < DataCycleBase.DAY;
            string format = skin.AllXFormats.Count > 1 ? skin.AllXFormats[intraday ? 0 : 1] : "dd/MM";
            float last = float.MinValue;
            using (Brush label = skin.AxisX.LabelBrush.GetBrush())
                for (int i = Math.Max(0, m_StartBar); i <= m_EndBar; i++)
                {
                    float x = BarToX(i);
                    string text = IndexToDate(i).ToString(format);
                    float width = g.MeasureString(text, skin.AxisX.LabelFont).Width;
                    if (x - width / 2 < last + 4)
                        continue;
                    g.DrawString(text, skin.AxisX.LabelFont, label, x - width / 2, r.Top + 2);
                    last = x + width / 2;
                }
        }

        /// <summary>The chart drawn into a bitmap of its size.</summary>
        public Bitmap GetMemBitmap()
        {
            return Owner == null ? new Bitmap(1, 1) : Owner.DrawToBitmap();
        }

        internal Win.ChartWinControl Owner;

        #endregion
    }
}
