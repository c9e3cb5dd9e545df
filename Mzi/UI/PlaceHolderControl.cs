using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A control that holds the place of another one that is shown elsewhere: a picture of it
    /// under a clickable label.
    /// </summary>
    [MziControl(false)]
    public class PlaceHolderControl : MziControlBase
    {
        private readonly LinkLabel m_Label = new LinkLabel();

        public PlaceHolderControl()
        {
            BackgroundImageLayout = ImageLayout.Stretch;
            m_Label.Dock = DockStyle.Top;
            m_Label.TextAlign = ContentAlignment.MiddleCenter;
            m_Label.BackColor = Color.Transparent;
            m_Label.Height = 24;
            m_Label.LinkClicked += delegate { OnLabelClick(); };
            Controls.Add(m_Label);
        }

        protected void SetLabelText(string text)
        {
            m_Label.Text = text;
        }

        /// <summary>
        /// A faded picture of the control the place is held for.
        /// </summary>
        protected void SetBackgroundImage(Control c)
        {
            if (c == null || c.Width <= 0 || c.Height <= 0)
            {
                BackgroundImage = null;
                return;
            }
            Bitmap bmp = new Bitmap(c.Width, c.Height);
            try
            {
                c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
            }
            catch (Exception)
            {
            }
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush veil = new SolidBrush(Color.FromArgb(160, Color.White)))
                g.FillRectangle(veil, 0, 0, bmp.Width, bmp.Height);
            BackgroundImage = bmp;
        }

        protected virtual void OnLabelClick()
        {
        }
    }

    /// <summary>
    /// Holds the place of a control that a jumpout window shows; clicking it brings the window
    /// back.
    /// </summary>
    [MziControl(false)]
    public class JumpoutPlaceHolderControl : PlaceHolderControl
    {
        private JumpoutArticle m_Jumpout;

        internal JumpoutArticle Jumpout
        {
            get { return m_Jumpout; }
            set
            {
                m_Jumpout = value;
                SetLabelText(value == null ? string.Empty : value.Text);
            }
        }

        protected override void OnLabelClick()
        {
            if (m_Jumpout != null && !m_Jumpout.IsDisposed)
                m_Jumpout.Activate();
        }
    }
}
