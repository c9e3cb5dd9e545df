/*
 * Implements a filter editor for one grid column. A right-to-left tool strip pairs an operator
 * drop-down with a value text box and raises Changed when either one is edited.
 * GridFilterToolStrip hosts that strip as a tool strip item. It loads the condition on the grid's
 * selected column into the strip and writes each edit back into the grid cluster's filter
 * expression. Typed text is parsed by field type, and range text is split at one comma, with open
 * ends filled by type extremes. Double values are scaled by the column's format on the way in and
 * unscaled on the way out.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Solvelin.Ace.UI;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The operator code is not stored anywhere; it is worked out from the button's text each time.
    /// That text must therefore stay one of the menu texts held in m_Operators.
    /// </summary>
    public class GridFilterControl : ToolStrip
    {
        /// <summary>
        /// Maps each menu text to its operator code. The Operator getter looks up by key, and the
        /// setter scans the values. All fourteen codes are distinct, so the setter's first match is
        /// the only match.
        /// </summary>
        Dictionary<string, string> m_Operators = new Dictionary<string, string>();

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Its Text holds the chosen menu text, while it draws only an image. Clicks and the
        /// Operator setter both change that Text.
        /// </summary>
        private System.Windows.Forms.ToolStripDropDownButton m_OperatorCombo;
        /// <summary>
        /// Holds free text; for in and notin, it holds two values joined by one comma.
        /// </summary>
        private System.Windows.Forms.ToolStripTextBox m_ValueEdit;

        public GridFilterControl()
        {
            // Handlers are attached only after InitializeComponent and SetItemsImages. As a
            // result, the designer's initial texts never raise Changed.
            InitializeComponent();

            // Dispose sets Renderer back to null.
            Renderer = new MziToolStripRenderer();

            // Keys must equal the menu item texts set in InitializeComponent exactly, because the
            // lookups compare strings. Changing a menu text means changing its key here too.
            m_Operators.Add("גדול מ", ">");
            m_Operators.Add("קטן מ", "<");
            m_Operators.Add("שווה", "=");
            m_Operators.Add("לא שווה", "<>");
            m_Operators.Add("גדול או שווה", ">=");
            m_Operators.Add("קטן או שווה", "<=");
            m_Operators.Add("בתחום", "in");
            m_Operators.Add("לא בתחום", "notin");
            m_Operators.Add("מתחיל ב", "beginswith");
            m_Operators.Add("מכיל", "contains");
            m_Operators.Add("לא מכיל", "notcontains");
            m_Operators.Add("תואם ל", "like");
            m_Operators.Add("לא תואם ל", "notlike");
            m_Operators.Add("ללא", "none");

            SetItemsImages();

            // Both inputs end up in HandleChanged. The sender tells which one changed, and the
            // none branch uses it.
            m_OperatorCombo.TextChanged += HandleChanged;
            m_ValueEdit.TextChanged += HandleValueTextChanged;
            AceSkinManager.Instance.CurrentSkinChanged += HandleCurrentSkinChanged;
        }

        /// <summary>
        /// Runs SetItemsImages again on every skin change, which reloads item images, item colors
        /// and fonts, and the button image.
        /// </summary>
        void HandleCurrentSkinChanged(object sender, SkinEventArgs e)
        {
            SetItemsImages();
        }

        /// <summary>
        /// Loads images for all fourteen operator items. InitializeComponent sets images only for
        /// the eight comparison and range items and beginsWith, so the other five get their first
        /// image here.
        /// </summary>
        void SetItemsImages()
        {
            GreaterThanToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.gt.png;AceControls");
            LessThanToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.ls.png;AceControls");
            EqualsToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.eq.png;AceControls");
            NotEqualsToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.noteq.png;AceControls");
            GreaterOrEqualsToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.gte.png;AceControls");
            LessThanOrEqualsToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.lse.png;AceControls");
            InRangeToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.in.png;AceControls");
            NotInRangeToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.notin.png;AceControls");
            noneToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.none.png;AceControls");
            matchesToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.match.png;AceControls");
            notMatchesToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.notmatch.png;AceControls");
            containsToolStripMenuItem.Image =
                 Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.contain.png;AceControls");
            notContainsToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.notcontain.png;AceControls");
            beginsWithToolStripMenuItem.Image =
                Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.beginsWith.png;AceControls");

            // Restyles each menu item until the current operator's item is reached, then copies
            // its new image onto the button. Items after it keep their old style.
            foreach (ToolStripItem item in m_OperatorCombo.DropDownItems)
            {
                DrawStyle dstyle = LanralinMenuManager.Instance.DrawStyle;
                item.BackColor = dstyle.BackColor;
                item.ForeColor = dstyle.ForeColor;
                item.Font = dstyle.Font;

                // At construction the button text is still the designer's text, which matches no
                // item. So every item, separators included, is restyled, and the button keeps its
                // resource image.
                if (item.Text == m_OperatorCombo.Text)
                {
                    // A copy is used because Dispose clears the item images.
                    m_OperatorCombo.Image = new Bitmap(item.Image);
                    break;
                }
            }
        }

        /// <summary>
        /// Forwards the edit with the text box as sender, so HandleChanged does not take it for an
        /// operator change.
        /// </summary>
        void HandleValueTextChanged(object sender, EventArgs e)
        {
            HandleChanged(sender, EventArgs.Empty);
        }

        /// <summary>
        /// The sender is the edited item, either the operator button or the text box, and never
        /// this strip.
        /// </summary>
        public event EventHandler Changed;

        void HandleChanged(object sender, EventArgs e)
        {
            // Lets SetControlValues fill both controls without raising Changed.
            if (!m_ChangedEventEnabled) return;

            // Choosing "none" clears the value box; that raises a second Changed from the text
            // box.
            if (sender == m_OperatorCombo && Operator == "none")
                m_ValueEdit.Clear();

            if (Changed != null)
                Changed(sender, EventArgs.Empty);
        }

        /// <summary>
        /// True by default. GridFilterToolStrip turns it off around its own updates and back on
        /// afterwards.
        /// </summary>
        bool m_ChangedEventEnabled = true;
        public bool ChangedEventEnabled
        {
            get { return m_ChangedEventEnabled; }
            set { m_ChangedEventEnabled = value; }
        }

        /// <summary>
        /// Setting this changes the button text, which raises TextChanged. That leads to Changed
        /// unless ChangedEventEnabled is false.
        /// </summary>
        public string Operator
        {
            // Menu text that is not a known operator, including the designer's initial text, reads
            // as "none".
            get
            {
                string text = m_OperatorCombo.Text;
                if (!m_Operators.ContainsKey(text))
                    return "none";
                return m_Operators[text];
            }
            set
            {
                string op = value;

                // The text is set from the first operator with this code. An unknown code leaves
                // the current text and image.
                foreach (KeyValuePair<string, string> kv in m_Operators)
                {
                    if (kv.Value != op) continue;
                    m_OperatorCombo.Text = kv.Key;
                    break;
                }
                // This loop runs even when no code matched, so the image and tooltip are refreshed
                // for whatever text is now current.
                foreach (ToolStripItem item in m_OperatorCombo.DropDownItems)
                {
                    if (item.Text == m_OperatorCombo.Text)
                    {
                        m_OperatorCombo.Image = new Bitmap(item.Image);
                        m_OperatorCombo.ToolTipText = item.Text;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A null is stored as an empty string, so reading back a value that was set to null gives
        /// empty text.
        /// </summary>
        public string Value
        {
            get { return m_ValueEdit.Text; }
            set { if (value == null) m_ValueEdit.Text = string.Empty; else m_ValueEdit.Text = value; }
        }

        /// <summary>
        /// Setting Text below raises TextChanged and so Changed. The image is assigned first, so
        /// the button already shows the new operator when listeners run. A clicked item with no
        /// image leaves the button with no image.
        /// </summary>
        private void m_OperatorCombo_DropDownItemClicked(object sender, System.Windows.Forms.ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem.Image != null)
                m_OperatorCombo.Image = new Bitmap(e.ClickedItem.Image);
            else
                m_OperatorCombo.Image = null;
            m_OperatorCombo.ToolTipText = m_OperatorCombo.Text = e.ClickedItem.Text;

            // Range input uses a comma separator, so the keyboard switches to US English for it.
            if (Operator == "in" || Operator == "notin")
                InputLanguage.CurrentInputLanguage = InputLanguage.FromCulture(new System.Globalization.CultureInfo("en-US"));
        }

        /// <summary>
        /// Lets a caller open the operator menu without a click on the button.
        /// </summary>
        public void OpenOperatorDropDown()
        {
            m_OperatorCombo.ShowDropDown();
        }

        #region Disipose
        /// <summary>
        /// Handlers and images are released only on the disposing path; the finalizer path goes
        /// straight to base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The skin manager is a singleton and would otherwise keep this control alive.
                AceSkinManager.Instance.CurrentSkinChanged -= HandleCurrentSkinChanged;

                if (m_OperatorCombo != null)
                {
                    // Item images are cleared here; the button keeps its own bitmap copy.
                    foreach (ToolStripItem item in m_OperatorCombo.DropDownItems)
                        item.Image = null;

                    m_OperatorCombo.DropDownItemClicked -= m_OperatorCombo_DropDownItemClicked;
                }
                Renderer = null;
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Builds the operator button, image only at 27 by 18, with none first. A separator
        /// follows, then the eight comparison and range items, another separator, and the five text
        /// operators. The 80-pixel value box comes after the button. The strip is right to left,
        /// while the value box is left to right.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GridFilterControl));
            this.m_OperatorCombo = new System.Windows.Forms.ToolStripDropDownButton();
            this.GreaterThanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.LessThanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.EqualsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.NotEqualsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.GreaterOrEqualsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.LessThanOrEqualsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.InRangeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.NotInRangeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.matchesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notMatchesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.containsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notContainsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.beginsWithToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.noneToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.m_ValueEdit = new System.Windows.Forms.ToolStripTextBox();
            this.SuspendLayout();
            this.m_OperatorCombo.AutoSize = false;
            this.m_OperatorCombo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.m_OperatorCombo.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.noneToolStripMenuItem,
            new StyledToolStripSeparator(),
            this.GreaterThanToolStripMenuItem,
            this.LessThanToolStripMenuItem,
            this.EqualsToolStripMenuItem,
            this.NotEqualsToolStripMenuItem,
            this.GreaterOrEqualsToolStripMenuItem,
            this.LessThanOrEqualsToolStripMenuItem,
            this.InRangeToolStripMenuItem,
            this.NotInRangeToolStripMenuItem,
            new StyledToolStripSeparator(),
            this.matchesToolStripMenuItem,
            this.notMatchesToolStripMenuItem,
            this.containsToolStripMenuItem,
            this.notContainsToolStripMenuItem,
            this.beginsWithToolStripMenuItem});
            this.m_OperatorCombo.Image = ((System.Drawing.Image)(resources.GetObject("m_OperatorCombo.Image")));
            this.m_OperatorCombo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_OperatorCombo.Name = "m_OperatorCombo";
            this.m_OperatorCombo.Size = new System.Drawing.Size(27, 18);
            this.m_OperatorCombo.Text = "toolStripDropDownButton1";
            this.m_OperatorCombo.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.m_OperatorCombo_DropDownItemClicked);
            // 
            // GreaterThanToolStripMenuItem
            // 
            this.GreaterThanToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.gt.png;AceControls");
            this.GreaterThanToolStripMenuItem.Name = "GreaterThanToolStripMenuItem";
            this.GreaterThanToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.GreaterThanToolStripMenuItem.Text = "גדול מ";
            // 
            // LessThanToolStripMenuItem
            // 
            this.LessThanToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.ls.png;AceControls");
            this.LessThanToolStripMenuItem.Name = "LessThanToolStripMenuItem";
            this.LessThanToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.LessThanToolStripMenuItem.Text = "קטן מ";
            // 
            // EqualsToolStripMenuItem
            // 
            this.EqualsToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.eq.png;AceControls");
            this.EqualsToolStripMenuItem.Name = "EqualsToolStripMenuItem";
            this.EqualsToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.EqualsToolStripMenuItem.Text = "שווה";
            // 
            // NotEqualsToolStripMenuItem
            // 
            this.NotEqualsToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.noteq.png;AceControls");
            this.NotEqualsToolStripMenuItem.Name = "NotEqualsToolStripMenuItem";
            this.NotEqualsToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.NotEqualsToolStripMenuItem.Text = "לא שווה";
            // 
            // GreaterOrEqualsToolStripMenuItem
            // 
            this.GreaterOrEqualsToolStripMenuItem.Image =Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.gte.png;AceControls");
            this.GreaterOrEqualsToolStripMenuItem.Name = "GreaterOrEqualsToolStripMenuItem";
            this.GreaterOrEqualsToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.GreaterOrEqualsToolStripMenuItem.Text = "גדול או שווה";
            // 
            // LessThanOrEqualsToolStripMenuItem
            // 
            this.LessThanOrEqualsToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.lse.png;AceControls");
            this.LessThanOrEqualsToolStripMenuItem.Name = "LessThanOrEqualsToolStripMenuItem";
            this.LessThanOrEqualsToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.LessThanOrEqualsToolStripMenuItem.Text = "קטן או שווה";
            // 
            // InRangeToolStripMenuItem
            // 
            this.InRangeToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.in.png;AceControls");
            this.InRangeToolStripMenuItem.Name = "InRangeToolStripMenuItem";
            this.InRangeToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.InRangeToolStripMenuItem.Text = "בתחום";
            // 
            // NotInRangeToolStripMenuItem
            // 
            this.NotInRangeToolStripMenuItem.Image = Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.notin.png;AceControls");
            this.NotInRangeToolStripMenuItem.Name = "NotInRangeToolStripMenuItem";
            this.NotInRangeToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.NotInRangeToolStripMenuItem.Text = "לא בתחום";
            // 
            // matchesToolStripMenuItem
            // 
            
            this.matchesToolStripMenuItem.Name = "matchesToolStripMenuItem";
            this.matchesToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.matchesToolStripMenuItem.Text = "תואם ל";
            // 
            // notMatchesToolStripMenuItem
            // 
            this.notMatchesToolStripMenuItem.Name = "notMatchesToolStripMenuItem";
            this.notMatchesToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.notMatchesToolStripMenuItem.Text = "לא תואם ל";
            // 
            // containsToolStripMenuItem
            // 
            this.containsToolStripMenuItem.Name = "containsToolStripMenuItem";
            this.containsToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.containsToolStripMenuItem.Text = "מכיל";
            // 
            // notContainsToolStripMenuItem
            // 
            this.notContainsToolStripMenuItem.Name = "notContainsToolStripMenuItem";
            this.notContainsToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.notContainsToolStripMenuItem.Text = "לא מכיל";
            // 
            // beginsWithToolStripMenuItem
            // 
            this.beginsWithToolStripMenuItem.Name = "beginsWithToolStripMenuItem";
            this.beginsWithToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.beginsWithToolStripMenuItem.Text = "מתחיל ב";
            this.beginsWithToolStripMenuItem.Image = Solvelin.Ace.Util.ImageLoader.Load("Solvelin.Ace.UI.FastGrid.Resources.beginsWith.png;AceControls");
            // 
            // noneToolStripMenuItem
            // 
            this.noneToolStripMenuItem.Name = "noneToolStripMenuItem";
            this.noneToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
            this.noneToolStripMenuItem.Text = "ללא";
            // 
            // m_ValueEdit
            // 
            this.m_ValueEdit.AutoSize = false;
            this.m_ValueEdit.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_ValueEdit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.m_ValueEdit.Name = "m_ValueEdit";
            this.m_ValueEdit.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_ValueEdit.Size = new System.Drawing.Size(80, 21);
            // 
            // GridFilterControl
            // 
            this.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.ImageScalingSize = new System.Drawing.Size(14, 14);
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_OperatorCombo,
            this.m_ValueEdit});
            this.Location = new System.Drawing.Point(0, 0);
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Size = new System.Drawing.Size(112, 25);
            this.Name = "GridFilterControl";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStripMenuItem GreaterThanToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem LessThanToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem EqualsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem NotEqualsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem GreaterOrEqualsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem LessThanOrEqualsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem InRangeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem NotInRangeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem matchesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem notMatchesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem containsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem notContainsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem beginsWithToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem noneToolStripMenuItem;
    }

    /// <summary>
    /// Binds a new GridFilterControl to a FastGrid. The grid's selected column decides which
    /// condition the strip shows and which one its edits change.
    /// </summary>
    internal class GridFilterToolStrip : ToolStripControlHost
    {
        System.Reflection.PropertyInfo m_PropertyInfo;

        FastGrid m_Grid;
        GridFilterControl m_Control;
        /// <summary>
        /// The column whose condition is shown, or null if none is. It is compared with the grid's
        /// selection to skip reloads that are not needed.
        /// </summary>
        FieldInfo m_CurrentColumn;

        /// <summary>
        /// Changed is hooked before SetControlValues runs, but SetControlValues keeps events off
        /// while it fills the controls. So building the strip never writes to a filter.
        /// </summary>
        public GridFilterToolStrip(IMziControl c, System.Reflection.PropertyInfo pi) :
            base(new GridFilterControl())
        {
            m_PropertyInfo = pi;
            // Only a FastGrid gets a working filter; for any other control the strip stays
            // disabled.
            m_Grid = c as FastGrid;
            // Control returns the GridFilterControl passed to the base constructor, so this cast
            // gets that control.
            m_Control = Control as GridFilterControl;

            m_Control.Changed += m_Control_Changed;
            SetControlValues();
            if (m_Grid != null)
                m_Grid.SelectedColumnChanged += m_Grid_SelectedColumnChanged;
        }

        public GridFilterControl FilterControl
        {
            get { return m_Control; }
        }

        /// <summary>
        /// Resets the strip, then loads the last condition on the selected column. Change events
        /// stay off while the controls are filled, so loading a condition never writes it back to
        /// the filter.
        /// </summary>
        void SetControlValues()
        {
            m_Control.ChangedEventEnabled = false;
            m_Control.Enabled = false;

            // Because events are off, HandleChanged's none branch does not run here. That is why
            // the value is cleared explicitly on the next line.
            m_Control.Operator = "none";
            m_Control.Value = null;

            m_Control.ChangedEventEnabled = true;
            // Cleared before the grid check, so with no grid or no column the strip records no
            // current column.
            m_CurrentColumn = null;

            if (m_Grid == null) return;

            FieldInfo column = m_Grid.SelectedColumn;

            // The strip stays disabled when there is no grid or no selected column.
            m_Control.Enabled = column != null;
            if (column == null) return;
            m_CurrentColumn = column;

            // A selected column with no cluster or no filter stays enabled and shows none with an
            // empty value, ready for a new condition.
            if (m_Grid.Cluster == null || m_Grid.Cluster.Filter == null) return;

            string op;
            object cVal1, cVal2;

            // A null node means no condition on this column, so the reset state stays.
            if (m_Grid.Cluster.Filter.FindLastFieldNode(column, out op, out cVal1, out cVal2) == null) return;

            m_Control.ChangedEventEnabled = false;
            m_Control.Operator = op;

            // Values are unscaled with mult false. Range ends are joined with the comma that
            // GetConditionValues splits on; an int range from 5 to int.MaxValue shows as "5,". A
            // null first value shows an empty box, even for a range.
            if (cVal1 == null) m_Control.Value = string.Empty;
            else if (op != "in" && op != "notin")
                m_Control.Value = GetValueString(cVal1, false);
            else
                m_Control.Value = GetValueString(cVal1, false) + "," + GetValueString(cVal2, false);

            m_Control.ChangedEventEnabled = true;
        }

        void m_Grid_SelectedColumnChanged(object sender, EventArgs e)
        {
            // Reloading only on a real change keeps text the user is still typing from being
            // overwritten.
            if (m_Grid == null || m_Grid.SelectedColumn == m_CurrentColumn) return;
            SetControlValues();
        }

        /// <summary>
        /// Applies the strip's operator and value to the selected column. It updates the last
        /// condition on that column, removes it for "none", or adds one. Unparseable input leaves
        /// the filter as it is.
        /// </summary>
        void m_Control_Changed(object sender, EventArgs e)
        {
            FieldInfo column = m_Grid.SelectedColumn;
            if (column == null) return;

            string op = m_Control.Operator;

            object cVal1, cVal2;
            // Parsing comes before any filter change. So for "in", the text "5" splits into one
            // part, returns false here and keeps the old condition.
            if (!GetConditionValues(column, out cVal1, out cVal2)) return;

            ClientCluster cluster = m_Grid.Cluster;
            if (cluster == null) return;
            if (cluster.Filter == null)
            {
                // With no filter at all, "none" has nothing to remove.
                if (op == "none") return;
                // The new single condition becomes the whole filter expression.
                cluster.Filter = new ExpNode(column, op, cVal1, cVal2);
            }
            else
            {
                string o;
                object v1, v2;

                // The node found is changed in place, or removed for none. In that case the result
                // of RemoveNode replaces the filter.
                ExpNode n = cluster.Filter.FindLastFieldNode(column, out o, out v1, out v2);
                if (n != null)
                {
                    if (op == "none") cluster.Filter = cluster.Filter.RemoveNode(n);
                    else n.Set2FieldOpConstNode(column, op, cVal1, cVal2);
                }
                else if (op != "none")
                    cluster.Filter = cluster.Filter.AddFieldOpConstNode(false, column, op, cVal1, cVal2);
            }

            // The cluster gets a new id after the filter changes, and the GUI is marked dirty.
            cluster.GetNewClusterId(true);
            MziGui.Dirty = true;
        }

        bool GetConditionValues(FieldInfo field, out object val1, out object val2)
        {
            val1 = val2 = null;

            string sval = m_Control.Value;
            string op = m_Control.Operator;

            // A "none" operator needs no value; returning true lets the caller remove the existing
            // condition.
            if (op == "none") return true;
            if (op == "in" || op == "notin")
            {
                string[] sa = sval.Split(',');
                // A range needs exactly one comma; anything else is rejected, and no filter change
                // is made.
                if (sa.Length != 2) return false;

                // An empty side of "a,b" leaves that end open. It is filled with the type's
                // extreme, which ToStringWithoutExterme later shows as empty again. Example:
                // ",100" becomes the range from MinValue to 100.
                if (string.IsNullOrEmpty(sa[0])) val1 = GetMinValue(field);
                else if (!AceBase.TryParseValue(sa[0], field, out val1)) return false;

                if (string.IsNullOrEmpty(sa[1])) val2 = GetMaxValue(field);
                else if (!AceBase.TryParseValue(sa[1], field, out val2)) return false;
            }
            else if ((op == "like" || op == "notlike") && sval != null)
                val1 = sval;
            else if (!AceBase.TryParseValue(sval, field, out val1)) return false;

            // Scaling runs after parsing and after the open range ends are filled in. A
            // double.MinValue or double.MaxValue end multiplied by 1000 becomes infinity, and
            // multiplied by 0.01 stops being the extreme.
            val1 = GetValue(val1, true);
            // val2 is null outside ranges, and GetValue returns values that are not doubles
            // unchanged.
            val2 = GetValue(val2, true);

            return true;
        }

        /// <summary>
        /// Every value returned here is one that ToStringWithoutExterme shows as empty, so an open
        /// lower end comes back as, for example, ",100".
        /// </summary>
        object GetMinValue(FieldInfo field)
        {
            if (field.DataType == typeof(DateTime))
                return DateTime.MinValue;
            // All three 32-bit parts set, with scale 0 and the sign flag, is decimal.MinValue;
            // without the sign flag it is decimal.MaxValue.
            if (field.DataType == typeof(decimal))
                return new decimal(-1, -1, -1, true, 0);
            if (field.DataType == typeof(double))
                return double.MinValue;
            if (field.DataType == typeof(int))
                return int.MinValue;
            // Types not listed have no extreme, so an open end stays null for them.
            return null;
        }

        /// <summary>
        /// Mirrors GetMinValue for an open upper end, so "5," on an int column becomes 5 to
        /// int.MaxValue.
        /// </summary>
        object GetMaxValue(FieldInfo field)
        {
            if (field.DataType == typeof(DateTime))
                return DateTime.MaxValue;
            if (field.DataType == typeof(decimal))
                return new decimal(-1, -1, -1, false, 0);
            if (field.DataType == typeof(double))
                return double.MaxValue;
            if (field.DataType == typeof(int))
                return int.MaxValue;
            return null;
        }

        /// <summary>
        /// Converts between what the user types and what the filter stores. Only double values are
        /// scaled, using the selected column's format; mult true multiplies on the way in, false
        /// divides on the way out.
        /// </summary>
        object GetValue(object v, bool mult)
        {
            // Scaling uses the column selected at the time of the call. With no selection, values
            // pass through unchanged. Integers, decimals and dates are never scaled, even on a
            // percent column.
            FieldInfo column = m_Grid.SelectedColumn;
            if (column == null) return v;
            if (!(v is double)) return v;

            double factor = GetFactorFromFormat(column.Formatter);
            if (mult) return (double)v*factor;
            return (double)v/factor;
        }

        /// <summary>
        /// Returns only 1, 0.01 or 1000. A missing formatter or format string gives 1.
        /// </summary>
        double GetFactorFromFormat(Formatter format)
        {
            if (format == null || format.FormatString == null) return 1;

            string fs = format.FormatString;
            // Only the first format section decides the scale, so a percent sign in a later
            // section does not count.
            if (fs == (rx)@"[;\|]") fs = rx.Pre;

            // Percent formats store fractions: typing 5 stores 0.05, and a stored 0.05 shows as 5
            // when divided back.
            if (fs.Contains("%")) return 0.01;
            // A trailing comma with no digit placeholder after it marks thousands scaling, so
            // typing 12 stores 12000 and a stored 12000 shows as 12.
            if (fs == (rx)@",[^\.#0]*$") return 1000;

            return 1;
        }

        string GetValueString(object v, bool mult)
        {
            // Extremes are blanked before scaling, so an open range end stays hidden whatever the
            // column's factor.
            string s = ToStringWithoutExterme(v);
            if (string.IsNullOrEmpty(s)) return s;
            v = GetValue(v, mult);
            // Values other than dates use their own ToString, under the current culture.
            if (!(v is DateTime)) return v.ToString();

            var dt = (DateTime)v;
            // Midnight values show the date only; times from today show the time only.
            if (dt.Date == dt) return dt.ToString("dd/MM/yy");
            // Compared with the machine's current date, so the same stored condition can show
            // differently on another day.
            if (dt.Date == DateTime.Now.Date) return dt.ToString("HH:mm:ss");
            return dt.ToString("dd/MM/yy HH:mm:ss");
        }

        /// <summary>
        /// Hides the extremes used for open range ends, so a range read back from the filter shows
        /// only its real bound, such as "5," or ",100".
        /// </summary>
        static string ToStringWithoutExterme(object val)
        {
            if (val == null) return "";
            if (val.GetType() == typeof(DateTime))
            {
                var dt = (DateTime)val;
                if (dt == DateTime.MinValue || dt == DateTime.MaxValue)
                    return string.Empty;
            }
            else if (val.GetType() == typeof(decimal))
            {
                decimal d = (decimal)val;
                if (d <= new decimal(-1, -1, -1, true, 0) || d >= new decimal(-1, -1, -1, false, 0))
                    return string.Empty;
            }
            else if (val.GetType() == typeof(int))
            {
                int d = (int)val;
                if (d == int.MinValue || d == int.MaxValue)
                    return string.Empty;
            }
            else if (val.GetType() == typeof(double))
            {
                double d = (double)val;
                // A double end that scaling by 1000 turned into infinity also counts as an
                // extreme, since infinity is at least double.MaxValue and minus infinity is at
                // most double.MinValue.
                if (d <= double.MinValue || d >= double.MaxValue)
                    return string.Empty;
            }
            return val.ToString();
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            Size s = base.GetPreferredSize(constrainingSize);
            // The host is as wide as the hosted strip, whatever the base size is.
            s.Width = m_Control.Width;
            return s;
        }

        /// <summary>
        /// Removes both handlers the constructor attached, so neither the grid nor the hosted
        /// control calls into this host after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_Control != null) m_Control.Changed -= m_Control_Changed;
                m_Control = null;
                if (m_Grid != null) m_Grid.SelectedColumnChanged -= m_Grid_SelectedColumnChanged;
                m_Grid = null;

                m_CurrentColumn = null;
                m_PropertyInfo = null;
            }
            base.Dispose(disposing);
        }
    }
}
