/*
 * Shared delegate signatures for parameterless calls, single int or string arguments, and
 * string-message events.
 */
namespace Solvelin.Ace 
{
    public delegate void VoidDelegateInt(int i);
    public delegate void VoidDelegateString(string s);
    public delegate void VoidDelegateVoid();
    public delegate string StringDelegateVoid();
    public delegate bool BoolDelegateVoid();
    public delegate void StringEventHandler(object sender, string message);

}
