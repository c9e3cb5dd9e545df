#region Using directives


#endregion // Using directives

namespace Lanralin.Core
{
    /// <summary>
    /// Enumerates the tree navigation constants - describes the position of a
    /// node in the tree.
    /// </summary>
    public enum NodePosition
    {
        /// <summary>
        /// A leaf has no children, so only Close and Open describe an expandable node.
        /// </summary>
        Leaf = 0,

        Close = 1,

        Open = 2
    }
}
