using System;
using System.Drawing;
using System.Windows.Forms;

using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The strip of a page with a button for each of its drawn panels: a click slides the panel
    /// out of the strip's edge, or back in. Its first button makes a new drawn panel. The drawn
    /// panels live in the page's mesh and open from the same edge as the strip.
    /// </summary>
    public class DrawnPanelsToolStrip : ToolStrip
    {
        private readonly MziPage m_Page;
        private Edge m_Edge = Edge.Left;

        public DrawnPanelsToolStrip(MziPage page)
        {
            if (page == null)
                throw new AceNullParameterException("page");
            m_Page = page;
            GripStyle = ToolStripGripStyle.Hidden;
            Items.Add(new CommandToolStripButton(new NewDrawnPanelCommand(this)));
            DrawnPanelCollection.AfterInsert += HandlePanelInsert;
            DrawnPanelCollection.AfterRemove += HandlePanelRemove;
        }

        public DrawnPanelCollection DrawnPanelCollection
        {
            get { return m_Page.DrawnPanelCollection; }
        }

        public Edge Edge
        {
            get { return m_Edge; }
        }

        /// <summary>
        /// Where the strip is placed within its tool strip panel.
        /// </summary>
        public Point ToolBarLocation
        {
            get { return Location; }
            set { Location = value; }
        }

        /// <summary>
        /// Moves every drawn panel to the edge of the strip (the page puts the strip in that edge's
        /// tool strip panel, which lays it along the edge).
        /// </summary>
        public void SetDrawnPanelsLocation(Edge edge)
        {
            m_Edge = edge;
            foreach (DrawnPanel dp in DrawnPanelCollection)
                dp.Edge = edge;
        }

        /// <summary>
        /// Adds the drawn panel (a new one, holding an empty article, when null) to the page and
        /// opens it.
        /// </summary>
        internal DrawnPanel InternalNewDrawnPanel(DrawnPanel drawnPanel)
        {
            if (drawnPanel == null)
            {
                drawnPanel = new DrawnPanel();
                MziArticle article = new MziArticle();
                article.AddMziControl(MziArticle.NewControlsControl, 0);
                drawnPanel.AceArticle = article;
            }
            if (!DrawnPanelCollection.Contains(drawnPanel))
                DrawnPanelCollection.Add(drawnPanel);
            drawnPanel.Show(false);
            MziGui.Dirty = true;
            return drawnPanel;
        }

        /// <summary>
        /// Colours from the page's skin.
        /// </summary>
        public void OnSkinChanged()
        {
            DrawStyle ds = MziGui.Application.GetDrawStyle("DrawnPanels");
            BackColor = ds.BackColor;
            ForeColor = ds.ForeColor;
            if (ds.Font != null)
                Font = ds.Font;
        }

        void HandlePanelInsert(object sender, CollectionEventArgs<DrawnPanel> e)
        {
            DrawnPanel dp = e.Item;
            dp.Edge = m_Edge;
            if (dp.Parent == null)
                dp.Attach(m_Page.MziMesh);
            Items.Insert(Math.Min(e.Index + 1, Items.Count), new DrawnPanelToolStripItem(dp));
            MziGui.OnAceApplicationEvent(AceApplicationEventType.DrawnPanelOpened, dp, m_Page);
        }

        void HandlePanelRemove(object sender, CollectionEventArgs<DrawnPanel> e)
        {
            foreach (ToolStripItem item in Items)
            {
                DrawnPanelToolStripItem dpi = item as DrawnPanelToolStripItem;
                if (dpi != null && dpi.DrawnPanel == e.Item)
                {
                    Items.Remove(dpi);
                    dpi.Dispose();
                    break;
                }
            }
            e.Item.Hide();
            if (e.Item.Parent != null)
                e.Item.Parent.Controls.Remove(e.Item);
            MziGui.Dirty = true;
        }
    }

    /// <summary>
    /// The button of one drawn panel: shows the panel's caption and opens or closes it.
    /// </summary>
    public class DrawnPanelToolStripItem : ToolStripButton
    {
        private readonly DrawnPanel m_DrawnPanel;

        public DrawnPanelToolStripItem(DrawnPanel drawnPanel)
        {
            m_DrawnPanel = drawnPanel;
            Text = drawnPanel.Text;
            Image = ImageLoader.GetImageForType(typeof(DrawnPanel));
            m_DrawnPanel.TextChanged += HandleTextChanged;
        }

        public DrawnPanel DrawnPanel
        {
            get { return m_DrawnPanel; }
        }

        void HandleTextChanged(object sender, EventArgs e)
        {
            Text = m_DrawnPanel.Text;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (m_DrawnPanel.Status == DrawnPanelStatus.Closed)
                m_DrawnPanel.Show(false);
            else
                m_DrawnPanel.Hide();
        }

        /// <summary>
        /// The name of the kind of control the panel shows, as its control description reads.
        /// </summary>
        public override string ToString()
        {
            MziArticle a = m_DrawnPanel.AceArticle;
            MziControlView v = a == null ? null : a.CurrentControlView;
            if (v != null && v.MziControl != null)
            {
                MziControlDescription d = AceControlsManager.Instance.GetMziControlDescription(v.MziControl);
                if (d != null)
                    return d.ToString();
            }
            return Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_DrawnPanel.TextChanged -= HandleTextChanged;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The strip on the inner side of a drawn panel; dragging it resizes the panel.
    /// </summary>
    public class GripPanel : Panel
    {
        private const int Thickness = 5;
        private readonly DrawnPanel m_DrawnPanel;
        private Point m_DragStart;
        private bool m_Dragging;

        public GripPanel(DrawnPanel drawnPanel)
        {
            m_DrawnPanel = drawnPanel;
            BackColor = SystemColors.ControlDark;
            Init();
        }

        /// <summary>
        /// Sizes the strip and its cursor for the side it is docked on.
        /// </summary>
        public void Init()
        {
            bool horizontal = Dock == DockStyle.Top || Dock == DockStyle.Bottom;
            if (horizontal)
            {
                Height = Thickness;
                Cursor = Cursors.SizeNS;
            }
            else
            {
                Width = Thickness;
                Cursor = Cursors.SizeWE;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled)
                return;
            m_Dragging = true;
            m_DragStart = Control.MousePosition;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!m_Dragging)
                return;
            Point now = Control.MousePosition;
            int dx = now.X - m_DragStart.X;
            int dy = now.Y - m_DragStart.Y;
            m_DragStart = now;
            switch (m_DrawnPanel.Edge)
            {
                case Edge.Left:
                    m_DrawnPanel.PanelWidth = Math.Max(Thickness * 4, m_DrawnPanel.Width + dx);
                    break;
                case Edge.Right:
                    m_DrawnPanel.PanelWidth = Math.Max(Thickness * 4, m_DrawnPanel.Width - dx);
                    break;
                case Edge.Top:
                    m_DrawnPanel.PanelHeight = Math.Max(Thickness * 4, m_DrawnPanel.Height + dy);
                    break;
                case Edge.Bottom:
                    m_DrawnPanel.PanelHeight = Math.Max(Thickness * 4, m_DrawnPanel.Height - dy);
                    break;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            m_Dragging = false;
            Capture = false;
        }
    }
}
