/*
 * A menu item that shows a status picture with tooltip text and takes its background from a draw
 * style. SetStatus adjusts the image name with two pattern replacements, one on a leading
 * underscore and one on a trailing ".ico", before loading it.
 */
using System.Drawing;
using System.Windows.Forms;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using Lanralin;


namespace Solvelin.Ace.UI
{
    #region StatusToolStripItem

    public class StatusToolStripItem : ToolStripMenuItem
    {

        public StatusToolStripItem()
        {
            this.Margin = Padding.Empty;
            this.ImageScaling = ToolStripItemImageScaling.None;
            this.AutoSize = true;

        }

        public StatusToolStripItem(DrawStyle ds)
            :this()
        {
            SetDrawStyle(ds);
        }

        public void SetDrawStyle(DrawStyle ds)
        {
            this.BackColor = ds.BackColor;
        }


        public void SetStatus(string image, string text)
        {
            if (image != null)
            {
                bool autoSize = this.AutoSize;
                // AutoSize is turned off while the image is replaced and then restored to its
                // earlier value rather than forced to true.
                this.AutoSize = false;
                image = image.RxReplace("^_", "");
                image = image.RxReplace(@"\.ico$", ".png");
                this.Image = ImageLoader.Load(image);
                this.AutoSize = autoSize;
            }
            else
            {
                // A null image clears the picture, and the tooltip is still updated.
                this.Image = null;
            }
            this.ToolTipText = text;
        }
    }

    #endregion
}
