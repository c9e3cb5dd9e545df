/*
 * Shows a bridge's name in a label that fills the row, with two flat 22-pixel buttons docked on
 * its right. The control passes each button's click on through its own event, with the control
 * itself as sender. Text reads and writes the label's text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A bridge as the toolbar shows it: its name (Text) with a button that finds the bridged
    /// control and one that deletes the bridge.
    /// </summary>
    public class BridgeUI : UserControl
    {
        private readonly Label m_Label = new Label();
        private readonly Button m_FindButton = new Button();
        private readonly Button m_DelButton = new Button();

        public event EventHandler FindButtonClicked;
        public event EventHandler DelButtonClicked;

        public BridgeUI()
        {
            RightToLeft = RightToLeft.Yes;
            Size = new Size(150, 22);
            m_FindButton.Text = "?";
            m_DelButton.Text = "X";
            foreach (Button b in new[] { m_FindButton, m_DelButton })
            {
                b.Dock = DockStyle.Right;
                b.Width = 22;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
            }
            m_Label.Dock = DockStyle.Fill;
            m_Label.TextAlign = ContentAlignment.MiddleRight;
            m_Label.AutoEllipsis = true;
            // The label is added first, so docking lays it out last and it gets the width the two
            // buttons leave: 150 - 44 = 106 pixels at the default size.
            Controls.Add(m_Label);
            Controls.Add(m_FindButton);
            Controls.Add(m_DelButton);
            // The click is raised again with this control as sender, so a listener handling many
            // bridges can tell which one was clicked.
            m_FindButton.Click += (s, e) => FindButtonClicked?.Invoke(this, e);
            m_DelButton.Click += (s, e) => DelButtonClicked?.Invoke(this, e);
        }

        public override string Text
        {
            get { return m_Label.Text; }
            set { m_Label.Text = value; }
        }
    }
}
