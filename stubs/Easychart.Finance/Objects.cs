// Stand-in for Easychart.Finance.Objects: lines the user draws over a chart (dragging with the
// tool panel's line tool on), kept by an object manager that draws them, lists them in a tree,
// shows the selected one in a property grid and saves them with XmlSerializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml.Serialization;
using Easychart.Finance.Win;

namespace Easychart.Finance.Objects
{
    public enum DrawLinePropertyKind { LineColor, LineWidth, DashStyle }

    public delegate void DrawLinePropertyEventHandler(object sender, DrawLinePropertyKind kind);

    [XmlInclude(typeof(LineObject))]
    public abstract class BaseObject
    {
        [XmlIgnore]
        public Color LineColor { get; set; } = Color.Blue;

        [XmlAttribute("Color")]
        public string LineColorText
        {
            get { return ColorTranslator.ToHtml(LineColor); }
            set { LineColor = ColorTranslator.FromHtml(value); }
        }

        [XmlAttribute]
        public float LineWidth { get; set; } = 1;

        [XmlAttribute]
        public DashStyle DashStyle { get; set; }

        public abstract void Draw(Graphics g, FormulaChart chart);
    }

    /// <summary>A straight line between two points of the chart.</summary>
    public class LineObject : BaseObject
    {
        public ObjectPoint Start { get; set; } = new ObjectPoint();
        public ObjectPoint End { get; set; } = new ObjectPoint();

        public override void Draw(Graphics g, FormulaChart chart)
        {
            PointF a = chart.GetPointAt(chart.DateToIndex(Start.X), Start.Y);
            PointF b = chart.GetPointAt(chart.DateToIndex(End.X), End.Y);
            using (var pen = new Pen(LineColor, LineWidth) { DashStyle = DashStyle })
                g.DrawLine(pen, a, b);
        }

        public override string ToString()
        {
            return "Line " + DateTime.FromOADate(Start.X).ToShortDateString() + " - " + DateTime.FromOADate(End.X).ToShortDateString();
        }
    }

    public class ObjectCollection : List<BaseObject>
    {
    }

    /// <summary>The line settings of new objects, and the line tool.</summary>
    public class ObjectToolPanel : FlowLayoutPanel
    {
        Color m_Color = Color.Blue;
        int m_Width = 1;
        DashStyle m_DashStyle = DashStyle.Solid;
        readonly CheckBox m_LineTool = new CheckBox { Text = "Line", Appearance = Appearance.Button, AutoSize = true };
        readonly Button m_ColorButton = new Button { Text = "Color", AutoSize = true };
        readonly NumericUpDown m_WidthBox = new NumericUpDown { Minimum = 1, Maximum = 10, Value = 1, Width = 40 };
        readonly ComboBox m_DashBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };

        public event DrawLinePropertyEventHandler DefaultDrawLineChanged;

        public ObjectToolPanel()
        {
            m_DashBox.Items.AddRange(new object[] { DashStyle.Solid, DashStyle.Dash, DashStyle.Dot, DashStyle.DashDot });
            m_DashBox.SelectedIndex = 0;
            m_ColorButton.Click += (s, e) =>
            {
                using (var dialog = new ColorDialog { Color = m_Color })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        DefaultLineColor = dialog.Color;
            };
            m_WidthBox.ValueChanged += (s, e) => DefaultLineWidth = (int)m_WidthBox.Value;
            m_DashBox.SelectedIndexChanged += (s, e) => DefaultLineDashStyle = (DashStyle)m_DashBox.SelectedItem;
            Controls.AddRange(new Control[] { m_LineTool, m_ColorButton, m_WidthBox, m_DashBox });
        }

        /// <summary>Dragging over the chart draws a line.</summary>
        public bool LineToolOn
        {
            get { return m_LineTool.Checked; }
            set { m_LineTool.Checked = value; }
        }

        public Color DefaultLineColor
        {
            get { return m_Color; }
            set { if (m_Color != value) { m_Color = value; OnChanged(DrawLinePropertyKind.LineColor); } }
        }

        public int DefaultLineWidth
        {
            get { return m_Width; }
            set
            {
                if (m_Width == value)
                    return;
                m_Width = value;
                m_WidthBox.Value = Math.Max(m_WidthBox.Minimum, Math.Min(m_WidthBox.Maximum, value));
                OnChanged(DrawLinePropertyKind.LineWidth);
            }
        }

        public DashStyle DefaultLineDashStyle
        {
            get { return m_DashStyle; }
            set
            {
                if (m_DashStyle == value)
                    return;
                m_DashStyle = value;
                if (m_DashBox.Items.Contains(value))
                    m_DashBox.SelectedItem = value;
                OnChanged(DrawLinePropertyKind.DashStyle);
            }
        }

        public PenMapper DefaultPen
        {
            get { return new PenMapper(m_Color, m_Width) { DashStyle = m_DashStyle }; }
        }

        void OnChanged(DrawLinePropertyKind kind)
        {
            if (DefaultDrawLineChanged != null)
                DefaultDrawLineChanged(this, kind);
        }
    }

    /// <summary>The list of a chart's objects.</summary>
    public class ObjectTree : TreeView
    {
        internal void Fill(ObjectCollection objects)
        {
            Nodes.Clear();
            foreach (BaseObject o in objects)
                Nodes.Add(new TreeNode(o.ToString()) { Tag = o });
        }
    }

    public class ObjectManager
    {
        readonly ChartWinControl m_Chart;
        readonly PropertyGrid m_PropertyGrid;
        readonly ObjectToolPanel m_ToolPanel;
        readonly ObjectTree m_Tree;
        LineObject m_Drawing;

        /// <summary>The object types, for serializers.</summary>
        public static ArrayList AllTypes
        {
            get { return new ArrayList { typeof(LineObject) }; }
        }

        public ObjectManager(ChartWinControl chart, PropertyGrid propertyGrid, ObjectToolPanel toolPanel, ObjectTree tree)
        {
            m_Chart = chart;
            m_PropertyGrid = propertyGrid;
            m_ToolPanel = toolPanel;
            m_Tree = tree;
            AllowUserChanges = true;
            m_Chart.NativePaint += (s, e) =>
            {
                foreach (BaseObject o in Objects.ToArray())
                    o.Draw(e.Graphics, m_Chart.Chart);
            };
            m_Chart.MouseDown += HandleMouseDown;
            m_Chart.MouseMove += HandleMouseMove;
            m_Chart.MouseUp += HandleMouseUp;
            m_Tree.AfterSelect += (s, e) => m_PropertyGrid.SelectedObject = e.Node.Tag;
        }

        public ObjectCollection Objects { get; } = new ObjectCollection();
        public bool AllowUserChanges { get; set; }

        /// <summary>Gives an object the pen's colour, width and dash style.</summary>
        public void SetBaseObjecDraw(BaseObject o, PenMapper pen)
        {
            o.LineColor = pen.Color;
            o.LineWidth = pen.Width;
            o.DashStyle = pen.DashStyle;
        }

        void HandleMouseDown(object sender, MouseEventArgs e)
        {
            if (!AllowUserChanges || !m_ToolPanel.LineToolOn || e.Button != MouseButtons.Left)
                return;
            ObjectPoint p = m_Chart.Chart.GetValueFromPos(e.X, e.Y);
            m_Drawing = new LineObject { Start = p, End = new ObjectPoint(p.X, p.Y) };
            SetBaseObjecDraw(m_Drawing, m_ToolPanel.DefaultPen);
            Objects.Add(m_Drawing);
        }

        void HandleMouseMove(object sender, MouseEventArgs e)
        {
            if (m_Drawing == null)
                return;
            m_Drawing.End = m_Chart.Chart.GetValueFromPos(e.X, e.Y);
            m_Chart.NeedRedraw();
        }

        void HandleMouseUp(object sender, MouseEventArgs e)
        {
            if (m_Drawing == null)
                return;
            m_Drawing = null;
            m_Tree.Fill(Objects);
            m_Chart.NeedRedraw();
        }
    }
}
