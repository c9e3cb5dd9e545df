using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A control of the window framework: shown in an article of a splitter panel, saved in the
    /// layout, told of application events, activated while it is the one the user works in.
    /// MziControlBase is the usual implementation.
    /// </summary>
    public interface IMziControl : IMziObject
    {
        bool ActiveStatus { get; set; }
        bool AlwaysActive { get; }
        bool AllowAutoClose { get; }
        bool AllowInSplitter { get; }
        bool AllowDefaultToolbar { get; }
        bool Dirty { get; set; }
        bool Locked { get; set; }
        event EventHandler LockedChanged;
        string UserCaption { get; set; }
        event EventHandler CaptionChanged;
        Image Image { get; }
        string TemplateFile { get; set; }
        DateTime TemplateTime { get; set; }
        FrameWinTilePos TilePosition { get; }
        void NotifyEvent(AceApplicationEventArgs args);
        void OverrideFromElement(XmlElement xmlElement);
        List<ILTControl> GetControlButtons();
    }

    public delegate void TabChangeEventHandler(object sender, TabChangeEventArgs e);

    /// <summary>
    /// A control with tabs of its own (its TabsData), shown in a tab strip beside it.
    /// </summary>
    public interface IMultiTabMziControl : IMziControl
    {
        MziControlTabDataCollection TabsData { get; }
        int TabCount { get; }
        int SelectedIndex { get; set; }
        MultiTabMziControlOrientation Orientation { get; }
        event EventHandler SelectedIndexChanged;
        event TabChangeEventHandler TabAdded;
        event TabChangeEventHandler TabRemoved;
        void AddTab(bool select, object olist, string tabCaption);
        bool CanPasteTab();
    }

    /// <summary>
    /// An object of the window layout (zone, page view, splitter panel, control).
    /// </summary>
    public interface IMziGuiObject
    {
    }

    /// <summary>
    /// Base of the layout objects that are not controls; a menu click goes to the application.
    /// </summary>
    public class MziGuiObject : MziObject, IMziGuiObject
    {
        public virtual void MenuClick(string component, string cmd, string parm)
        {
            MziGui.Application.MenuCommand(this, cmd, parm);
        }
    }
}
