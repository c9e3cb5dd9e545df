/*
 * Hyperlink property whose label text rectangle and label column both return the whole item
 * rectangle unchanged, so the label area covers the full row.
 */
using System.Drawing;

namespace Solvelin.Ace.UI
{
    using VisualHint.SmartPropertyGrid;

    public class AcePropertyHyperLink : PropertyHyperLink
    {
        public AcePropertyHyperLink(int propertyId)
            : base(propertyId)
        { }

        public override Rectangle GetLabelTextRect(Rectangle itemRect, PropertyEnumerator enumSelf)
        {
            return itemRect;
        }

        public override Rectangle GetLabelColumnRect(Rectangle itemRect, PropertyEnumerator enumerator)
        {
            return itemRect;
        }
    }
}
