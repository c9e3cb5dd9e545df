// Stand-in for Easychart.Finance.Win's chart control: a Windows Forms control that binds the bars
// of its Symbol (from the history or the intraday data manager, by its cycle) to the formulas of
// DefaultFormulas ("MAIN#COMPARE(x);VOL": areas split by ';', formulas by '#'), draws them, and
// moves its view with the mouse wheel and keys.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Easychart.Finance.DataProvider;

namespace Easychart.Finance.Win
{
    /// <summary>
    /// Binding is lazy: a new DefaultFormulas or a NeedRebind call only marks the control and
    /// invalidates it. The next Render, from OnPaint or DrawToBitmap, then runs BindData, which
    /// takes bars from the history manager for day cycles and above and from the intraday one
    /// otherwise. BindData rebuilds the areas, giving the first a weight of 3 and the rest 1, marks
    /// the chart Error when a formula throws, and restores the selected area by index. View changes
    /// go through the chart and copy its start and end times back, so a rebind keeps the view.
    /// Mouse moves hit-test the chart to move the cursor bar and refill the statistic window.
    /// </summary>
    public enum MouseWheelMode { Y, Zoom }
    public enum MouseZoomMode { Left, Right, BothSides }

    public delegate void AfterMouseMove(object sender, MouseEventArgs e, FormulaHitInfo HitInfo);

    /// <summary>The window of the cursor bar's values.</summary>
    public class StatisticWindow : Label
    {
        public StatisticWindow()
        {
            AutoSize = true;
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.White;
            Visible = false;
        }

        public bool Transparent { get; set; }
        public int TransparentColorAlpha { get; set; } = 128;
        public bool ShowTitle { get; set; } = true;
    }

    /// <summary>A small square marker that can be dragged over the chart.</summary>
    public class SelectedLabel : Control
    {
        Point m_Grip;

        public bool Selected { get; set; }
        public bool AllowMove { get; set; }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            m_Grip = e.Location;
            Focus();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (AllowMove && e.Button == MouseButtons.Left)
                Location = new Point(Left + e.X - m_Grip.X, Top + e.Y - m_Grip.Y);
        }
    }

    public class ChartWinControl : Control
    {
        public enum ChartMoveMode { Jump, JumpReverse, New }

        readonly FormulaChart m_Chart = new FormulaChart();
        readonly Dictionary<string, string> m_StatisticFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        FormulaSkin m_Skin = new FormulaSkin("Default");
        string m_DefaultFormulas = "MAIN;VOL";
        DateTime m_StartTime, m_EndTime;
        bool m_NeedRebind = true;
        int m_CursorPos = -1;

        public ChartWinControl()
        {
            m_Chart.Owner = this;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            StatisticWindow = new StatisticWindow();
            StatisticWindow.DoubleClick += (sender, e) =>
            {
                ShowStatistic = false;
                if (StatisticClosed != null)
                    StatisticClosed(this, EventArgs.Empty);
            };
            Controls.Add(StatisticWindow);
        }

        public FormulaChart Chart
        {
            get { return m_Chart; }
        }

        public StatisticWindow StatisticWindow { get; private set; }

        #region Settings

        public string Symbol { get; set; } = "";
        public DataCycle CurrentDataCycle { get; set; } = new DataCycle();
        public DataManagerBase HistoryDataManager { get; set; }
        public DataManagerBase IntraDataManager { get; set; }
        public ExchangeIntraday IntradayInfo { get; set; }
        public IExchangeHoliday ExchangeHoliday { get; set; }
        public FormulaPenMapperCollection AreasPens { get; set; }
        public string AreaPercent { get; set; } = "";
        public string FavoriteFormulas { get; set; }
        public string AxisYFormat { get; set; } = "";
        public string AxisYPFormat { get; set; } = "";
        public string BackgroundText { get; set; } = "";
        public bool DisplayBackgroundText { get; set; }
        public string PriceLabelFormat { get; set; } = "";
        public string Skin { get; set; }
        public bool Designing { get; set; }
        public bool FixedTime { get; set; }
        public int AfterBars { get; set; }
        public int StockBars { get; set; } = int.MaxValue;
        public int MouseWheelCandels { get; set; } = 10;
        public double MaxPrice { get; set; }
        public double MinPrice { get; set; }
        public MouseWheelMode MouseWheelMode { get; set; }
        public MouseZoomMode MouseZoomMode { get; set; }
        public bool NativeContextMenu { get; set; }
        public bool ResetYAfterXChanged { get; set; }
        public ScaleType ScaleType { get; set; }
        public StickRenderType StickRenderType { get; set; }
        private StockRenderType m_StockRenderType = StockRenderType.Candle;

        /// <summary>Candles or a line: the chart is drawn again in the kind set.</summary>
        public StockRenderType StockRenderType
        {
            get { return m_StockRenderType; }
            set { m_StockRenderType = value; Invalidate(); }
        }
        public MainTransformType MainAreaNormalTransformType { get; set; }
        public bool ShowIndicatorValueTextInMain { get; set; }
        public bool ShowCrossCursor { get; set; }
        public bool IsMainAxisY2 { get; set; }

        /// <summary>The main area shows its lines in percents of the base (Chart.RefValue).</summary>
        public bool ShowAsPercent { get; set; }
        public bool ShowAsPercent2 { get; set; }

        public string StatisticWindowItems { get; set; }
        public string StatisticWindowChangeCaption { get; set; }
        public string StatisticWindowCloseCaption { get; set; }
        public string StatisticWindowCurrentCaption { get; set; }
        public string StatisticWindowDateCaption { get; set; }
        public string StatisticWindowHighCaption { get; set; }
        public string StatisticWindowLastCaption { get; set; }
        public string StatisticWindowLowCaption { get; set; }
        public string StatisticWindowNoValueCaption { get; set; }
        public string StatisticWindowOpenCaption { get; set; }
        public string StatisticWindowPercentCaption { get; set; }
        public string StatisticWindowSymbolCaption { get; set; }
        public string StatisticWindowVolumeCaption { get; set; }

        public bool ShowStatistic
        {
            get { return StatisticWindow.Visible; }
            set { StatisticWindow.Visible = value; }
        }

        public string DefaultFormulas
        {
            get { return m_DefaultFormulas; }
            set
            {
                if (m_DefaultFormulas == value)
                    return;
                m_DefaultFormulas = value;
                NeedRebind();
            }
        }

        /// <summary>The first visible bar's time (MinValue: a screenful before the end).</summary>
        public DateTime StartTime
        {
            get { return m_Chart.DataProvider == null ? m_StartTime : m_Chart.StartTime; }
            set { m_StartTime = value; UpdateView(); }
        }

        /// <summary>The last visible bar's time (MinValue: the last bar).</summary>
        public DateTime EndTime
        {
            get { return m_Chart.DataProvider == null ? m_EndTime : m_Chart.EndTime; }
            set { m_EndTime = value; UpdateView(); }
        }

        public void SetStatisticFormulaFormat(string column, string format)
        {
            m_StatisticFormats[column] = format;
        }

        public void ApplySkin(FormulaSkin skin)
        {
            if (skin != null)
                m_Skin = skin;
            NeedRedraw();
        }

        #endregion

        #region Events

        public event NativePaintHandler NativePaint;
        public event NativePaintHandler PrePaint;
        public event ViewChangedHandler ViewChanged;
        public event EventHandler StatisticClosed;
        public event EventHandler OnSaveChartProperties;
        public event EventHandler AfterMoveChartXBars;
        public event AfterMouseMove AfterMouseMove;

        #endregion

        #region Binding

        public void NeedRedraw()
        {
            Invalidate();
        }

        public void NeedRebind()
        {
            m_NeedRebind = true;
            Invalidate();
        }

        public void TryImmediateBindData()
        {
            BindData();
        }

        /// <summary>
        /// Takes the symbol's bars from the manager of the cycle, in the cycle's bars, and runs the
        /// areas' formulas on them.
        /// </summary>
        void BindData()
        {
            m_NeedRebind = false;
            bool hist = CurrentDataCycle.CycleBase >= DataCycleBase.DAY;
            DataManagerBase manager = hist ? HistoryDataManager : IntraDataManager;
            IDataProvider raw = manager == null || string.IsNullOrEmpty(Symbol) ? null : manager.GetData(Symbol, StockBars);
            m_Chart.DataCycle = CurrentDataCycle;
            m_Chart.DataProvider = raw == null || raw.Count == 0 ? null : CommonDataProvider.ToCycle(raw, CurrentDataCycle);
            m_Chart.ErrorStatus = m_Chart.DataProvider == null ? ChartErrorStatus.NoData : ChartErrorStatus.OK;
            FormulaArea selected = m_Chart.SelectedArea;
            int selectedIndex = m_Chart.Areas.IndexOf(selected);
            m_Chart.Areas.Clear();
            string[] areas = (m_DefaultFormulas ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int a = 0; a < areas.Length; a++)
            {
                var area = new FormulaArea(a == 0 ? 3 : 1);
                area.PercentView = a == 0 && (ShowAsPercent || ShowAsPercent2);
                foreach (string name in areas[a].Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    FormulaBase formula = FormulaBase.GetFormulaByName(name.TrimEnd('!'));
                    area.Formulas.Add(formula);
                    if (m_Chart.DataProvider == null)
                        continue;
                    FormulaPackage package;
                    try
                    {
                        package = formula.Run(m_Chart.DataProvider);
                    }
                    catch (Exception)
                    {
                        m_Chart.ErrorStatus = ChartErrorStatus.Error;
                        continue;
                    }
                    for (int i = 0; i < package.Count; i++)
                    {
                        package[i].ParentFormula = formula;
                        area.FormulaDataArray.Add(package[i]);
                    }
                }
                m_Chart.Areas.Add(area);
            }
            m_Chart.SetAreaPercent(AreaPercent);
            m_Chart.SelectedArea = selectedIndex >= 0 && selectedIndex < m_Chart.Areas.Count ? m_Chart.Areas[selectedIndex] : null;
            UpdateView();
        }

        void UpdateView()
        {
            m_Chart.SetView(m_StartTime, m_EndTime, AfterBars, Math.Max(1, Width - 60));
            Invalidate();
        }

        void SetViewBars(int start, int end)
        {
            m_Chart.SetViewBars(start, end);
            m_StartTime = m_Chart.StartTime;
            m_EndTime = m_Chart.EndTime;
            Invalidate();
            if (ViewChanged != null)
                ViewChanged(this, new ViewChangedArgs(m_Chart.StartBar, m_Chart.EndBar));
        }

        /// <summary>
        /// Moves the view by bars (positive: back in time): Jump moves both ends, JumpReverse the
        /// first bar only, New the last bar only.
        /// </summary>
        public void ChangeChartBarsView(ChartMoveMode mode, int bars)
        {
            int start = m_Chart.StartBar, end = m_Chart.EndBar;
            if (mode != ChartMoveMode.New)
                start -= bars;
            if (mode != ChartMoveMode.JumpReverse)
                end -= bars;
            if (start < 0)
            {
                if (mode == ChartMoveMode.Jump)
                    end -= start;
                start = 0;
            }
            SetViewBars(start, end);
            if (AfterMoveChartXBars != null)
                AfterMoveChartXBars(this, EventArgs.Empty);
        }

        /// <summary>Moves the first visible bar to the right by bars (left when negative).</summary>
        public void MoveChartLeftXBars(int bars)
        {
            SetViewBars(Math.Min(m_Chart.StartBar + bars, m_Chart.EndBar), m_Chart.EndBar);
        }

        public void ResetChartDragMode()
        {
            Capture = false;
        }

        #endregion

        #region Cursor

        public void AdjustCursorByPos(int bars, int y)
        {
            SetCursor(m_CursorPos < 0 ? m_Chart.EndBar : m_CursorPos + bars);
        }

        public void ShowLastCursor()
        {
            SetCursor(m_Chart.DataProvider == null ? -1 : m_Chart.DataProvider.Count - 1);
        }

        public void ForceChangeCursorPos()
        {
            SetCursor(m_CursorPos);
        }

        public void ResetStatisticWindow()
        {
            StatisticWindow.Location = new Point(0, 0);
            StatisticWindow.Text = "";
        }

        void SetCursor(int bar)
        {
            m_CursorPos = bar;
            StatisticWindow.Text = StatisticText(bar);
            Invalidate();
        }

        /// <summary>The cursor bar's values, one "caption: value" a line as StatisticWindowItems names them.</summary>
        string StatisticText(int bar)
        {
            IDataProvider dp = m_Chart.DataProvider;
            if (dp == null || bar < 0 || bar >= dp.Count || string.IsNullOrEmpty(StatisticWindowItems))
                return StatisticWindowNoValueCaption ?? "";
            var lines = new List<string>();
            foreach (string item in StatisticWindowItems.Split(';'))
            {
                string[] kv = item.Split(':');
                string key = kv[0].ToUpper(), caption = kv.Length > 1 ? kv[1] : kv[0];
                DateTime date = DateTime.FromOADate(dp["DATE"][bar]);
                string value;
                if (key == "CODE") value = Symbol;
                else if (key == "DATE") value = date.ToShortDateString();
                else if (key == "TIME") value = date.ToShortTimeString();
                else if (key == "PERCENT")
                    value = bar > 0 ? ((dp["CLOSE"][bar] / dp["CLOSE"][bar - 1] - 1) * 100).ToString("0.##") : "";
                else
                {
                    string format;
                    double[] column = dp[key];
                    value = bar < column.Length ? column[bar].ToString(m_StatisticFormats.TryGetValue(key, out format) ? format : "0.####") : "";
                }
                lines.Add(caption + ": " + value);
            }
            return string.Join(Environment.NewLine, lines);
        }

        #endregion

        #region Drawing and mouse

        internal Bitmap DrawToBitmap()
        {
            var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (Graphics g = Graphics.FromImage(bmp))
                Render(g);
            return bmp;
        }

        void Render(Graphics g)
        {
            if (m_NeedRebind)
                BindData();
            var rect = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            using (Brush back = new SolidBrush(BackColor))
                g.FillRectangle(back, rect);
            if (PrePaint != null)
                PrePaint(this, new NativePaintArgs(g, rect));
            m_Chart.Layout(rect, 60);
            m_Chart.Draw(g, m_Skin, AreasPens, StockRenderType, AxisYFormat);
            if (m_Chart.DataProvider == null || DisplayBackgroundText)
                using (Brush text = m_Skin.BackgroundTextColor.GetBrush())
                    g.DrawString(BackgroundText, m_Skin.BackgroundTextFont, text, m_Chart.Rect.Left + 10, m_Chart.Rect.Top + m_Chart.Rect.Height / 2);
            if (ShowCrossCursor && m_CursorPos >= 0)
                using (Pen p = m_Skin.CursorPen.GetPen())
                    g.DrawLine(p, m_Chart.BarToX(m_CursorPos), 0, m_Chart.BarToX(m_CursorPos), Height);
            if (NativePaint != null)
                NativePaint(this, new NativePaintArgs(g, rect));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Render(e.Graphics);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            FormulaHitInfo info = m_Chart.GetHitInfo(e.X, e.Y);
            if (info.CursorPos != m_CursorPos && info.Area != null)
                SetCursor(info.CursorPos);
            if (AfterMouseMove != null)
                AfterMouseMove(this, e, info);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            FormulaHitInfo info = m_Chart.GetHitInfo(e.X, e.Y);
            foreach (FormulaArea area in m_Chart.Areas)
                area.Selected = area == info.Area;
            m_Chart.SelectedArea = info.Area;
            if (info.Area != null)
            {
                info.Area.SelectedFormula = info.Formula;
                info.Area.SelectedData = info.Data;
            }
            Focus();
            Invalidate();
            base.OnMouseDown(e);
        }

        #endregion
    }
}
