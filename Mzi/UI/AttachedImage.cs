/*
 * Shows an image centred over a control. It adds a hidden, auto-sized PictureBox to the control's
 * children on Show and removes it on Hide, reusing the same PictureBox each time.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
    public class AttachedImage
    {
        Control m_Control;
        Image m_Image;
        PictureBox m_PictureBox;

        public AttachedImage(Control control, Image image)
        {
            m_Control = control;
            m_Image = image;
            m_PictureBox = new PictureBox();
            m_PictureBox.Visible = false;
            m_PictureBox.Image = m_Image;
            m_PictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
        }

        public void Show()
        {
            // Centring uses the client size, so an image larger than the control gets negative
            // coordinates: 100 px wide inside 60 gives x = -20.
            Point location = new Point((m_Control.ClientRectangle.Width - m_Image.Width) / 2, (m_Control.ClientRectangle.Height - m_Image.Height) / 2);
            m_PictureBox.Location = location;
            m_Control.Controls.Add(m_PictureBox);
            m_PictureBox.Visible = true;
            m_PictureBox.BringToFront();
        }

        public void Hide()
        {
            m_Control.Controls.Remove(m_PictureBox);
            m_PictureBox.Visible = false;
        }
    }

}
