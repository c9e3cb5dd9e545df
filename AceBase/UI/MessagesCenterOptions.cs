namespace Solvelin.Ace.UI
{
    /// <summary>The options page "מרכז הודעות" of the application options; it holds no settings of its own yet.</summary>
    [SaveAsElement]
    [AceObjectImage("Solvelin.Ace.UI.Resources.tools.png;Mzi")]
    public class MessagesCenterOptions : MziObjectNoId
    {
        public override string ToString()
        {
            return Util.Locale.GetString("מרכז הודעות");
        }

        public override string Caption { get { return ToString(); } set { } }
    }
}
