using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// This class defines a dictionary that maps a number to a Branch class.
    /// It is useful for translating branch codes as returned from web services
    /// into branch names.
    /// </summary>
    public class BranchDictionary : System.Collections.Generic.Dictionary<int,Branch>
    {
    }
}
