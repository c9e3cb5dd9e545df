/*
 * Contract for objects with an id and an editable caption that save, clone, raise property-change
 * events and supply commands for a given caller.
 */
using System.Collections.Generic;

namespace Solvelin.Ace
{
    public interface IMziObject : ISaveable, System.ICloneable
    {   
        string Id { get; }
        string Caption { get; set; }
        List<ICommand> GetCurrentCommands(object caller);
        event System.EventHandler PropertyChanged;
    }
}
