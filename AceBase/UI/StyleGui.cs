using System.Collections.Generic;
using System.Xml;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A line of the skin's color editor: a description and the color references ($ ids without the
    /// $) of its fore and back colors, or a header line that only titles the lines after it.
    /// </summary>
    public class GuiLine
    {
        public string Description { get; set; }
        public string ForeColor { get; set; }
        public string BackColor { get; set; }
        public string Example { get; set; }
        public bool IsHeader { get; set; }
    }

    /// <summary>
    /// The lines of the color editor, from the skin's StyleGui element:
    /// &lt;StyleGui&gt;&lt;Line Description=".." ForeColor="id" BackColor="id" Example=".." Header="true"/&gt;...
    /// </summary>
    public class StyleGui : List<GuiLine>
    {
        public void LoadFromSkinXml(XmlDocument doc)
        {
            Clear();
            if (doc == null)
                return;
            foreach (XmlNode n in doc.SelectNodes("//StyleGui/Line"))
            {
                var e = (XmlElement)n;
                Add(new GuiLine
                {
                    Description = e.GetAttribute("Description"),
                    ForeColor = e.GetAttribute("ForeColor"),
                    BackColor = e.GetAttribute("BackColor"),
                    Example = e.GetAttribute("Example"),
                    IsHeader = e.GetAttribute("Header") == "true"
                });
            }
        }
    }
}
