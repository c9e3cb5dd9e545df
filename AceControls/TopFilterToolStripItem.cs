/*
 * Drop-down toolbar button that shows and changes the top-N setting of a FastGrid's cluster for
 * the grid's selected column. Menu entries hold fixed counts plus an 'all' entry, and a text box
 * after them accepts any count, where a negative number means the bottom N. A choice goes through
 * SetToFilter and SetClusterTopFilter to the cluster. SetFromFilter then reads the setting back to
 * check the matching entry and set the caption. The button is enabled only while the grid has a
 * selected column.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using static Lanralin.Core.Cluster;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    public class TopFilterToolStripItem : ToolStripDropDownButton
    {
        private FastGrid m_Grid;
        private ToolStripTextBox m_TextBox = new ToolStripTextBox();

        public TopFilterToolStripItem(IMziControl c, PropertyInfo pi)
        {
            // Only a FastGrid can host this item, because the filter is read from and written to
            // the grid's cluster.
            m_Grid = c as FastGrid;
            if (m_Grid == null)
            {
                throw new AceException("Control must be of type FastGrid");
            }
            this.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            Image bm = new Bitmap(ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.top.png;AceControls"));
            Image = bm;
            this.AutoSize = true;
            Enabled = false;

            foreach (int t in m_TopItems)
            {
                ToolStripMenuItem item = new ToolStripMenuItem();
                string text = string.Empty;
                // Count 0 becomes the 'all' entry, and GetMenuItem relies on it being the first
                // drop-down item.
                if (t == 0)
                {
                    // All
                    text = "הכל";
                }
                else
                {
                    text = t.ToString();
                }
                item.Text = text;
                DropDownItems.Add(item);
            }

            m_TextBox.Text = m_Other;

            m_Grid.PropertyChanged += m_MziControl_PropertyChanged;
            m_Grid.SelectedColumnChanged += HandleGridSelectedColumnChanged;
            Enabled = (m_Grid.SelectedColumn != null);

            DropDownItemClicked += TopFilterToolStripItem_DropDownItemClicked;
            DropDownOpening += TopFilterToolStripItem_DropDownOpening;
            m_TextBox.KeyDown += m_TextBox_KeyDown;
            m_TextBox.MouseDown += m_TextBox_MouseDown;
            // The text box comes after all menu entries; GetMenuItem stops scanning at the first
            // item that is not a menu entry.
            DropDownItems.Add(m_TextBox);

            SetFromFilter();
        }

        private void HandleGridSelectedColumnChanged(object sender, EventArgs e)
        {
            Enabled = (m_Grid.SelectedColumn != null);
        }

        void m_TextBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Clicking clears only the placeholder so that a count can be typed; typed text is
            // kept.
            if (m_TextBox.Text == m_Other)
            {
                m_TextBox.Clear();
            }
        }

        void m_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            // Enter applies the typed text, e.g. '7' for top 7 or '-3' for bottom 3.
            SetToFilter(m_TextBox.Text);
            HideDropDown();
        }

        void TopFilterToolStripItem_DropDownOpening(object sender, EventArgs e)
        {
            m_TextBox.Text = m_Other;
        }

        void TopFilterToolStripItem_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // SetToFilter ignores any text that is neither the 'all' entry nor a whole number.
            SetToFilter(e.ClickedItem.Text);
        }

        private ToolStripMenuItem GetMenuItem(TopOperator op, int count, string field)
        {
            // None or a non-positive count maps to the first ('all') entry. A bottom filter has no
            // entry and gives null. A top count picks the entry whose text is that number, e.g. 5
            // finds '5' and 7 finds nothing. The field is not compared.
            if (op == TopOperator.None || count <= 0)
            {
                if (DropDownItems.Count == 0)
                {
                    return null;
                }
                ToolStripMenuItem ret = DropDownItems[0] as ToolStripMenuItem;
                if (ret == null)
                {
                    throw new AceException("bad item");
                }
                return ret;
            }

            if (op == TopOperator.Bottom) // don't handle bottom
            {
                return null;
            }

            foreach (var x in DropDownItems)
            {
                ToolStripMenuItem item = (x as ToolStripMenuItem);
                if (item == null)
                {
                    break;
                }
                var m = System.Text.RegularExpressions.Regex.Match(item.Text, @"^(\d+)$");
                if (m.Success)
                {
                    if (Convert.ToInt32(m.Groups[1].Value) == count)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        void SetToFilter(string text)
        {
            if (text == "הכל")
            {
                SetClusterTopFilter(TopOperator.None, 0, null);
                return;
            }
            TopOperator op = TopOperator.Top;
            // Only an optional minus and digits pass. Zero and numbers too large for an int are
            // ignored, and a negative count becomes a bottom filter of its absolute size.
            var m = System.Text.RegularExpressions.Regex.Match(text, @"^(-?\d+)$");
            if (!m.Success)
            {
                return;
            }
            int count;
            if (!int.TryParse(m.Groups[1].Value, out count))
            {
                return;
            }
            if (count == 0)
            {
                return;
            }
            if (count < 0)
            {
                op = TopOperator.Bottom;
                count = -count; // make it positive
            }
            // Needs a selected column; the button is enabled only while one exists.
            string field = m_Grid.SelectedColumn.FullSymbol;
            SetClusterTopFilter(op, count, field);
        }

        private void SetClusterTopFilter(TopOperator op, int count, string field)
        {
            ClientCluster c = m_Grid.Cluster;
            c.SetTop(op, count, field);
            // After the change, the cluster is asked for a new id, and the button state is then
            // read back from the cluster.
            c.GetNewClusterId(true);
            SetFromFilter();
        }

        private void SetFromFilter()
        {
            TopOperator op;
            int count;
            string field;

            // All checks are cleared first, so at most one entry ends up checked.
            foreach (var x in DropDownItems)
            {
                ToolStripMenuItem item = x as ToolStripMenuItem;
                if (item != null)
                {
                    item.Checked = false;
                }
            }

            m_Grid.Cluster.GetTop(out op, out count, out field);

            ToolStripMenuItem selection = GetMenuItem(op, count, field);
            if (selection != null)
            {
                selection.Checked = true;
                Text = selection.Text;
                // Numeric entry texts get a fixed prefix in the caption; the 'all' entry is shown
                // as it is.
                if (System.Text.RegularExpressions.Regex.IsMatch(this.Text, @"^\d+$"))
                {
                    this.Text = "טופ " + this.Text;
                }
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(m_TextBox.Text, @"^-?\d+$"))
            {
                // When no entry matches, e.g. bottom 3 typed as '-3', the signed number still in
                // the text box becomes the caption.
                this.Text = m_TextBox.Text;
            }
        }

        private void m_MziControl_PropertyChanged(object sender, EventArgs e)
        {
            SetFromFilter();
        }

        /// <summary>
        /// Counts for the fixed entries; m_Other is the placeholder for the text box.
        /// </summary>
        static int[] m_TopItems = new int[] { 0, 1, 2, 3, 5, 8, 10, 20 };
        static string m_Other = "אחר...";

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Detaches the grid property handler and the drop-down and text box handlers added
                // in the constructor.
                m_Grid.PropertyChanged -= m_MziControl_PropertyChanged;
                DropDownItemClicked -= TopFilterToolStripItem_DropDownItemClicked;
                DropDownOpening -= TopFilterToolStripItem_DropDownOpening;
                m_TextBox.KeyDown -= m_TextBox_KeyDown;
                m_TextBox.MouseDown -= m_TextBox_MouseDown;
            }
        }
    }
}
