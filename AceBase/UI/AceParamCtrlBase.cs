using System;
using System.Drawing;
using System.Windows.Forms;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// An alert parameter's row in the alert editor: the parameter's caption and a control that
    /// edits its value. A new value is written into the parameter and told through ValueChanged,
    /// when the row is left or Enter is pressed (m_ValChgOnValidate), or at once by the rows that
    /// pick their value from a list or a chooser.
    /// </summary>
    public class AceParamCtrlBase : UserControl
    {
        protected bool m_ValChgOnValidate = true;
        private readonly Label m_Caption = new Label();
        private AlertParameter m_AlertParam;
        private Color m_BorderColor = SystemColors.ControlDark;

        public event EventHandler ValueChanged;

        protected AceParamCtrlBase()
        {
            RightToLeft = RightToLeft.Yes;
            Height = 24;
            Padding = new Padding(2, 2, 2, 3);
            m_Caption.Dock = DockStyle.Right;
            m_Caption.Width = 130;
            m_Caption.TextAlign = ContentAlignment.MiddleRight;
            m_Caption.AutoEllipsis = true;
            Controls.Add(m_Caption);
            Validated += (s, e) =>
            {
                if (m_ValChgOnValidate)
                    CommitValue();
            };
        }

        public AceParamCtrlBase(AlertParameter param) : this()
        {
            m_AlertParam = param;
            m_Caption.Text = param.Caption;
        }

        public AlertParameter AlertParam
        {
            get { return m_AlertParam; }
        }

        /// <summary>Shows another parameter (the same one as the server gave it again).</summary>
        public void SetAlertParam(AlertParameter param)
        {
            m_AlertParam = param;
            m_Caption.Text = param.Caption;
            ShowValue();
        }

        /// <summary>Adds the control that edits the value, beside the caption; Enter commits its value.</summary>
        protected void SetEditor(Control editor)
        {
            editor.Dock = DockStyle.Fill;
            Controls.Add(editor);
            editor.BringToFront();
            editor.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && m_ValChgOnValidate)
                    CommitValue();
            };
            ShowValue();
        }

        /// <summary>Shows the parameter's value in the editor.</summary>
        protected virtual void ShowValue()
        {
        }

        /// <summary>The value the editor holds now.</summary>
        protected virtual object ReadValue()
        {
            return m_AlertParam?.Value;
        }

        /// <summary>Writes the editor's value into the parameter, and tells when it changed.</summary>
        protected void CommitValue()
        {
            if (m_AlertParam != null)
                SetValue(ReadValue());
        }

        /// <summary>Gives the parameter a new value, shows it, and tells when it changed.</summary>
        protected void SetValue(object value)
        {
            if (Equals(value, m_AlertParam.Value))
                return;
            m_AlertParam.Value = value;
            ShowValue();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public virtual void SetDrawStyle(DrawStyle style, Color borderColor)
        {
            if (style != null)
            {
                BackColor = style.BackColor;
                ForeColor = style.ForeColor;
                Font = style.Font;
            }
            m_BorderColor = borderColor;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(m_BorderColor))
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        /// <summary>
        /// Opens a chooser tool beside the alert editor that holds this row, serving this row with
        /// the value it shows now; null when the row is in no control.
        /// </summary>
        protected T OpenChooser<T>(IChoosableControl row, object data) where T : ChooserBase
        {
            Control c = Parent;
            while (c != null && !(c is IMziControl))
                c = c.Parent;
            if (c == null)
                return null;
            var chooser = MziControlHelper.OpenTool((IMziControl)c, MziGui.Application.AceControlsManager.GetMziControlDescription(typeof(T))) as T;
            chooser?.OriginatingControl(row, data);
            return chooser;
        }
    }
}
