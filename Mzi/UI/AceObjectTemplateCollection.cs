namespace Solvelin.Ace.UI
{
    /// <summary>
    ///     a named collection that holds instances of templates...
    /// </summary>
    [AceObjectImage("Solvelin.Ace.UI.Resources.templates.png;Mzi")]
    public class AceObjectTemplateCollection : AceCollection<MziObjectTemplate>
    {
    }
}
