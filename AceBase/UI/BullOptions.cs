namespace Solvelin.Ace.UI
{
    /// <summary>The options page "אתר בול" of the application options; it holds no settings of its own yet.</summary>
    [SaveAsElement]
    [AceObjectImage("Solvelin.Ace.UI.Resources.tools.png;Mzi")]
    public class BullOptions : MziObjectNoId
    {
        public override string ToString()
        {
            return Util.Locale.GetString("אתר בול");
        }

        public override string Caption { get { return ToString(); } set { } }
    }
}
