using System;
using System.Drawing;
using System.Windows.Forms;

using Lanralin;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The control of an empty article: it shows the quick-open tools (the shared NewControlsPanel)
    /// that put a new control in the article's place. It is not one of the user's controls, so it
    /// is neither registered nor saved.
    /// </summary>
    [MziControl(false)]
    public class NewControlsControl : MziControlBase
    {
        public NewControlsControl()
        {
            BackColor = SystemColors.ControlLightLight;
        }

        public override string Caption
        {
            get { return Locale.GetString("כתבה ריקה"); }
            set { }
        }

        public override bool DoSave
        {
            get { return false; }
        }

        public override bool AllowDefaultToolbar
        {
            get { return false; }
        }

        /// <summary>
        /// Takes the shared panel of tools while it is shown.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            TakeTools();
        }

        /// <summary>
        /// Put in a window already shown, it is not told of a visibility change under Mono.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            TakeTools();
        }

        private void TakeTools()
        {
            if (!Visible)
                return;
            NewControlsPanel tools = MziSplitterPanel.NewControlsPanel;
            if (tools.Parent == this)
                return;
            if (tools.Parent != null)
                tools.Parent.Controls.Remove(tools);
            Controls.Add(tools);
        }
    }

    /// <summary>
    /// A control that only holds the place of another.
    /// </summary>
    [MziControl(false)]
    public class NewControlsPlaceholderControl : PlaceHolderControl
    {
    }

    /// <summary>
    /// A quick-open tool: a control kind (or a template file, with type "template") of the user's
    /// menu; its button opens it in the splitter panel the tool is shown in, its drop-down opens it
    /// floating.
    /// </summary>
    public class NewControlTool : UserControl
    {
        private readonly ToolStrip m_Strip = new ToolStrip();
        private readonly ToolStripSplitButton m_SplitButton = new ToolStripSplitButton();
        private readonly string m_Component;
        private readonly bool m_IsTemplate;

        public NewControlTool(string component, string type)
        {
            m_Component = component;
            m_IsTemplate = string.Compare(type, "template", true) == 0;

            string caption = component;
            Image image = null;
            if (m_IsTemplate)
            {
                Available = AceFile.Instance.FindFile(null, component, "Templates") != null;
                caption = System.IO.Path.GetFileNameWithoutExtension(component);
            }
            else
            {
                MziControlDescription desc = AceControlsManager.Instance.GetMziControlDescription(component);
                Available = desc != null;
                if (desc != null)
                {
                    caption = desc.Name;
                    image = desc.Image;
                }
            }

            m_SplitButton.Text = caption;
            m_SplitButton.Image = image;
            m_SplitButton.ButtonClick += delegate { Open(false); };
            ToolStripMenuItem floating = new ToolStripMenuItem(Locale.GetString("פתח בחלון צף"));
            floating.Click += delegate { Open(true); };
            m_SplitButton.DropDownItems.Add(floating);
            m_Strip.GripStyle = ToolStripGripStyle.Hidden;
            m_Strip.Dock = DockStyle.Fill;
            m_Strip.Items.Add(m_SplitButton);
            Controls.Add(m_Strip);
            // measured in the button's own font (a strip's, not the tool's)
            Size = new Size(TextRenderer.MeasureText(caption, m_SplitButton.Font).Width + 60, 28);
        }

        /// <summary>
        /// False when the control kind or template does not exist.
        /// </summary>
        public bool Available { get; private set; }

        public ToolStripSplitButton SplitButton
        {
            get { return m_SplitButton; }
        }

        private void Open(bool floating)
        {
            MziSplitterPanel panel = MziSplitterPanel.GetMziSplitterPanel(this);
            if (panel != null)
                panel.HideNewControlsPanel();
            MziSplitterPanel.OpenNewControlFromMenu(floating ? null : panel, m_Component, null, m_IsTemplate, floating || panel == null);
            OnClick(EventArgs.Empty);
        }
    }
}
