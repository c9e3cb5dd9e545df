/*
 * Collection of MziSplitterPanel items, marked to be saved as an element.
 */
using Lanralin;

namespace Solvelin.Ace.UI
{
    [SaveAsElement]
    public class MziPanelCollection : AceCollection<MziSplitterPanel>
    {
        public MziPanelCollection()
            : base()
        {
        }
    }
}
