/*
 * Prints an image, with a preview if wanted, under a centred text header in the top margin. One
 * PrintDocument is shared by the page setup, printer and preview dialogs, so choices made in
 * SetupPage or SetPrinter carry over to later prints. PrintImage stores the image in a field that
 * the PrintPage handler reads. Print(Control) first captures the control's screen pixels with
 * CaptureControl.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Printing;

namespace Solvelin.Ace.UI
{

    public class AcePrint
    {
        PrintDialog m_PrintDialog;
        PageSetupDialog m_PageSetupDialog;
        PrintPreviewDialog m_PreviewDialog;
        PrintDocument m_Doc;

        Image m_Image;

        string m_Header;
        Font m_HeaderFont;
        StringFormat m_HeaderFormat;
        /// <summary>
        /// The preview is shown by default.
        /// </summary>
        bool m_PreviewOn = true;

        public AcePrint()
        {
            m_Doc = new PrintDocument();
            m_PrintDialog = new PrintDialog();
            m_PrintDialog.UseEXDialog = true;
            m_PreviewDialog = new PrintPreviewDialog();
            m_PageSetupDialog = new PageSetupDialog();
            m_Doc.PrintPage += new PrintPageEventHandler(m_Doc_PrintPage);
            m_HeaderFont = new Font("Arial", 14, FontStyle.Regular);
            m_HeaderFormat = new StringFormat();
            m_HeaderFormat.Alignment = StringAlignment.Center;
            m_HeaderFormat.LineAlignment = StringAlignment.Center;
            m_HeaderFormat.Trimming = StringTrimming.EllipsisCharacter;
        }

        public bool PreviewOn
        {
            get { return m_PreviewOn; }
            set { m_PreviewOn = value; }
        }

        public string Header
        {
            get { return m_Header; }
            set { m_Header = value; }
        }
        
        public Font HeaderFont
        {
            get { return m_HeaderFont; }
            set { m_HeaderFont = value; }
        }

        public StringFormat HeaderFormat
        {
            get { return m_HeaderFormat; }
            set { m_HeaderFormat = value; }
        }

        public DialogResult SetupPage()
        {
            m_PageSetupDialog.Document = m_Doc;
            return m_PageSetupDialog.ShowDialog();
        }

        public DialogResult SetPrinter()
        {
            m_PrintDialog.Document = m_Doc;
            return m_PrintDialog.ShowDialog();
        }

        /// <summary>
        /// With the preview on, printing happens only when the preview dialog returns OK.
        /// </summary>
        public void PrintImage(Image im)
        {
            m_Image = im;
            if (PreviewOn)
            {
                m_PreviewDialog.Document = m_Doc;
                if (m_PreviewDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }
            m_Doc.Print();
        }

        public void Print(Control c)
        {
            if (c == null)
            {
                return;
            }
            Image img = CaptureControl(c);
            if (img == null)
            {
                return;
            }
            PrintImage(img);
        }

        /// <summary>
        /// Prints one page: the header in the band above the top margin, then the image scaled to
        /// fit the margin box. The scaling keeps its shape and never enlarges it.
        /// </summary>
        void m_Doc_PrintPage(object sender, PrintPageEventArgs e)
        {
            if (m_Image == null)
            {
                return;
            }
            if (m_Header != null)
            {
                // The header box spans the margin width, from the page top down to the top margin.
                RectangleF rc = new RectangleF(e.MarginBounds.Left, 0, e.MarginBounds.Width, e.MarginBounds.Top);
                e.Graphics.DrawString(m_Header, m_HeaderFont, Brushes.Black, rc, m_HeaderFormat);
            }


            // Example: a 1200x600 image in a 650x900 margin box gives a ratio of 2, w=650 and
            // h=600. 650/600 is less than 2, so h becomes 325 and the picture prints at 650x325.
            float dblRatio = m_Image.Width / (float)m_Image.Height;

            int w = Math.Min(e.MarginBounds.Width, m_Image.Width);
            int h = Math.Min(e.MarginBounds.Height, m_Image.Height);

            if (w / (float)h > dblRatio)
            {
                w = (int)(h * dblRatio);
            }
            else
            {
                h = (int)(w / dblRatio);
            }

            // Upper-left, upper-right and lower-left corners; DrawImage maps the source rectangle
            // onto the shape they define.
            Point dpUpperLeft = new Point(e.MarginBounds.X, e.MarginBounds.Y);
            Point dpUpperRight = new Point(w + dpUpperLeft.X, dpUpperLeft.Y);
            Point dpLowerLeft = new Point(dpUpperLeft.X, dpUpperLeft.Y + h);


            Rectangle sourceRect = new Rectangle(0, 0, m_Image.Width, m_Image.Height);
            e.Graphics.DrawImage(m_Image, new Point[] { dpUpperLeft, dpUpperRight, dpLowerLeft }, sourceRect, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Copies the control's current screen pixels into a bitmap of the control's size, using
        /// BitBlt from the control's device context. Only the client-area width and height are
        /// copied.
        /// </summary>
        public static Bitmap CaptureControl(Control c)
        {
            Graphics g1 = c.CreateGraphics();
            // create a bitmap the size of the control, compatible with its Graphics
            Bitmap MyImage = new Bitmap(c.Width, c.Height, g1);
            Graphics g2 = Graphics.FromImage(MyImage);
            // get device context Handles for drawing here:
            IntPtr dc1 = g1.GetHdc();
            IntPtr dc2 = g2.GetHdc();
            // blit the bits into MyImage's device context, hence the image bits behind the panel extents:
            Lanralin.Windows.Win32.BitBlt(dc2, 0, 0, c.ClientRectangle.Width, c.ClientRectangle.Height, dc1, 0, 0, (int)Lanralin.Windows.Win32.TernaryRasterOperations.SRCCOPY);
            // release the device context Handles:
            g1.ReleaseHdc(dc1);
            g2.ReleaseHdc(dc2);
            // ** done with the graphics, Dispose() now:
            g1.Dispose();
            g2.Dispose();
            // return the bitmap:
            return MyImage;
        }

    }
}
