/*
 * Contract for an executable, optionally undoable command with a caption, an image, enabled and
 * visible state with change events, nested sub-commands and a toolbar name.
 */
using System.Drawing;
using System.Collections.Generic;


namespace Solvelin.Ace
{
    public interface ICommand
    {
        bool Enabled { get; }
        event System.EventHandler EnabledChanged;
        bool Visible { get; }
        event System.EventHandler VisibleChanged;
        string Caption { get; }
        Image Image { get; }
        void Execute();
        void UnExecute();
        bool CanUndo { get; }
        List<ICommand> SubCommands { get; }
        string ToolbarName { get; }
    }
}
