namespace Solvelin.Ace
{
    /// <summary>
    /// Controls how an object appears in the object browser: shown normally, shown with its
    /// children, or hidden.
    /// </summary>
    public enum ObjectBrowserUsage
    {
        Standard,
        ShowChildren,
        Hidden
    }

}
