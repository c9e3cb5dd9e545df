using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The choosers' search box (one line: Multiline is set off by its users): the rich text box
    /// does all they ask of it.
    /// </summary>
    public class MyRichTextBox : RichTextBox
    {
    }
}
