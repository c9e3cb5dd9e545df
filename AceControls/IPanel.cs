using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Interface for Panels
    /// </summary>
    public interface IPanel : IMziControl
    {
        /// <summary>
        /// Hides the inherited ContextState and ContextMenu so panels expose the more specific
        /// types ContextStateBase and AceContextMenu.
        /// </summary>
        new ContextStateBase ContextState { get; set; }

        bool IsLastUsed { get; set; }

        bool Linkable { get; set; }
        new AceContextMenu ContextMenu { get;  }
    }

    /// <summary>
    /// Interface for IPanelBackground
    /// </summary>
    public interface IPanelBackground
    {
        PanelBackground Background { get; }
    }

}
