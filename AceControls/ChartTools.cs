/*
 * These classes put a chart's own editing surfaces into side panels and dialogs. The drawing-tool
 * chooser re-hosts the active chart's panels. The study chooser builds a tree from StudyTreeData
 * and hands a picked study to its chart, either directly or as drag data. The pen editor flattens
 * an area's studies into (study, line) entries and writes the chosen colours back into each
 * study's Pens list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Easychart.Finance;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The drawing tools of the active chart: its tool panel (line settings and the line tool),
	/// the tree of its drawn objects and the properties of the selected one.
	/// </summary>
	[MziControl("כלי ציור", "כלי ציור על הגרף", "__chart.png", MziControlUsage.Chooser)]
	public class DrawToolChooser : AceRTControlBase
	{
		private Chart m_ActiveChart;

		public Chart ActiveChart
		{
			get { return m_ActiveChart; }
			set
			{
				// Reassigning the same chart returns early, so its controls are not removed and
				// added again.
				if (m_ActiveChart == value)
					return;
				m_ActiveChart = value;
				// Controls.Clear removes the previous chart's panels without disposing them. A
				// null chart leaves the chooser empty.
				Controls.Clear();
				if (m_ActiveChart == null)
					return;
				m_ActiveChart.ObjectPropGrid.Dock = DockStyle.Fill;
				m_ActiveChart.ObjectTree.Dock = DockStyle.Top;
				m_ActiveChart.ObjectToolPanel.Dock = DockStyle.Top;
				m_ActiveChart.ObjectToolPanel.AutoSize = true;
				// Docked controls that are added later sit nearer the edge. The tool panel is at
				// the very top, the tree is below it, and the property grid fills the rest.
				Controls.Add(m_ActiveChart.ObjectPropGrid);
				Controls.Add(m_ActiveChart.ObjectTree);
				Controls.Add(m_ActiveChart.ObjectToolPanel);
			}
		}
	}

	/// <summary>
	/// The studies of the charts, grouped as the studies file lists them: a double click adds one
	/// to the active chart (the one that opened the chooser, else the last chart made active on the
	/// chooser's page), and one can be dragged onto a chart's area.
	/// </summary>
	[MziControl("ניתוחים טכניים", "בחירת ניתוח טכני לגרף", "__chart.png", MziControlUsage.Chooser)]
	public class StudyChooser : AceRTControlBase
	{
		private readonly TreeView m_Tree = new TreeView { Dock = DockStyle.Fill };

		public StudyChooser()
		{
			Controls.Add(m_Tree);
			m_Tree.NodeMouseDoubleClick += (s, e) =>
			{
				var info = e.Node.Tag as StudyInfo;
				// A node whose Tag is not a StudyInfo is ignored. So is a double click when there
				// is no chart or the chart is disposed.
				if (info != null && ActiveChart != null && !ActiveChart.IsDisposed)
					ActiveChart.AddStudyToView(info);
			};
			m_Tree.ItemDrag += (s, e) =>
			{
				var info = ((TreeNode)e.Item).Tag as StudyInfo;
				if (info != null)
					m_Tree.DoDragDrop(new DataObject(typeof(List<StudyInfo>).FullName, new List<StudyInfo> { info }), DragDropEffects.Move | DragDropEffects.Copy);
			};
		}

		public Chart ActiveChart { get; set; }

		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate(firstTime);
			// The tree is built and the page hooked only on the first activation. Later
			// activations keep both.
			if (!firstTime)
				return;
			m_Tree.Nodes.Clear();
			m_Tree.Nodes.Add(ToNode(new StudyTreeData().StudyTreeNode));
			m_Tree.Nodes[0].Expand();
			// The page is kept so that Dispose can unhook the handler. With no page, ActiveChart
			// changes only when set from outside.
			m_Page = MziPage.GetPage(this);
			if (m_Page == null)
				return;
			m_Page.ActiveControlChanged += HandleActiveControlChanged;
			// Calling the handler once picks up a chart that was already active before the
			// subscription.
			HandleActiveControlChanged(m_Page, EventArgs.Empty);
		}

		private MziPage m_Page;

		private void HandleActiveControlChanged(object sender, EventArgs e)
		{
			MziSplitterPanel panel = m_Page.MziMesh.ActivePanel;
			var article = panel == null ? null : panel.Control as MziArticle;
			var chart = article == null ? null : article.GetSelectedControl() as Chart;
			// A null chart keeps the previous ActiveChart, so activating a control that is not a
			// chart does not clear it.
			if (chart != null)
				ActiveChart = chart;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_Page != null)
				m_Page.ActiveControlChanged -= HandleActiveControlChanged;
			base.Dispose(disposing);
		}

		private static TreeNode ToNode(StudyTreeNodeData data)
		{
			var node = new TreeNode(data.Text) { Tag = data.StudyInfo };
			foreach (StudyTreeNodeData child in data.TreeNodeDataItems)
				node.Nodes.Add(ToNode(child));
			return node;
		}
	}

	/// <summary>Edits the colours of the lines of an area's studies.</summary>
	public class ChartPenEditor : Form
	{
		private readonly BaseStudyArea m_Area;
		private readonly FormulaSkin m_Skin;
		private readonly ListBox m_Lines = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed };

		public ChartPenEditor(BaseStudyArea area, FormulaSkin skin)
		{
			m_Area = area;
			m_Skin = skin;
			Text = "צבעי קווים";
			RightToLeft = RightToLeft.Yes;
			Width = 300;
			Height = 300;
			for (int i = 0; i < area.Count; i++)
			{
				// The line count is the larger of the pens already set and the lines the study
				// string declares, and it is at least one. For example, 2 pens and 3 declared
				// lines give line indexes 0, 1 and 2.
				int lines = Math.Max(1, Math.Max(area[i].Pens.Count, BaseStudy.GetStudyLinesCount(area[i].StudyString())));
				for (int j = 0; j < lines; j++)
					m_Lines.Items.Add(new KeyValuePair<int, int>(i, j));
			}
			m_Lines.DrawItem += DrawLine;
			m_Lines.DoubleClick += (s, e) => PickColor();
			var ok = new Button { Text = "אישור", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			AcceptButton = ok;
			Controls.Add(m_Lines);
			Controls.Add(ok);
		}

		private Color LineColor(KeyValuePair<int, int> line)
		{
			PenMapperList pens = m_Area[line.Key].Pens;
			if (line.Value < pens.Count && pens[line.Value] != null)
				return pens[line.Value].Color;
			Color[] colors = m_Skin == null ? new[] { Color.Blue } : m_Skin.Colors;
			return colors[line.Value % colors.Length];
		}

		private void DrawLine(object sender, DrawItemEventArgs e)
		{
			if (e.Index < 0)
				return;
			var line = (KeyValuePair<int, int>)m_Lines.Items[e.Index];
			e.DrawBackground();
			using (Brush b = new SolidBrush(LineColor(line)))
				e.Graphics.FillRectangle(b, e.Bounds.Left + 2, e.Bounds.Top + 2, 20, e.Bounds.Height - 4);
			// Each label shows the study string followed by a 1-based line number, so line index 0
			// reads as 1.
			TextRenderer.DrawText(e.Graphics, m_Area[line.Key].StudyString() + " " + (line.Value + 1), e.Font,
				new Point(e.Bounds.Left + 26, e.Bounds.Top), e.ForeColor);
		}

		private void PickColor()
		{
			if (m_Lines.SelectedItem == null)
				return;
			var line = (KeyValuePair<int, int>)m_Lines.SelectedItem;
			using (var dialog = new ColorDialog { Color = LineColor(line) })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				PenMapperList pens = m_Area[line.Key].Pens;
				while (pens.Count <= line.Value)
					pens.Add(null);
				pens[line.Value] = new PenMapper(dialog.Color);
				// The pen is changed directly on the area's study, so only the list's swatches
				// need repainting here.
				m_Lines.Invalidate();
			}
		}
	}
}
