using System.Windows.Forms;

namespace Lanralin.UI
{
    /// <summary>
    /// A message box that shows above every other window, also when the program has none open.
    /// </summary>
    public static class MessageBoxTopMost
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (var owner = new Form { TopMost = true })
                return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
