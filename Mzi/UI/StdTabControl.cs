using System.Drawing;

using Infragistics.Win.UltraWinTabControl;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The tab control of the notebooks and tab strips: coloured from the skin's draw styles and
    /// selected by index.
    /// </summary>
    public class StdTabControl : UltraTabControl
    {
        /// <summary>
        /// The index of the selected tab, -1 for none; setting an index out of range selects none.
        /// </summary>
        public int SelectedIndex
        {
            get { return SelectedTab == null ? -1 : SelectedTab.Index; }
            set { SelectedTab = value >= 0 && value < Tabs.Count ? Tabs[value] : null; }
        }

        public int TabCount
        {
            get { return Tabs.Count; }
        }

        /// <summary>
        /// Colours from the styles named name (the tabs), name/Selected (the selected tab) and
        /// name/Background (the area behind the tabs).
        /// </summary>
        public virtual void SetFromDrawStyles(string name)
        {
            IApplication app = MziGui.Application;
            if (app == null)
                return;
            DrawStyle tab = app.GetDrawStyle(name);
            DrawStyle selected = app.GetDrawStyle(name + "/Selected");
            DrawStyle background = app.GetDrawStyle(name + "/Background");
            foreach (UltraTab t in Tabs)
            {
                t.Appearance.BackColor = tab.BackColor;
                t.Appearance.ForeColor = tab.ForeColor;
            }
            SelectedTabAppearance.BackColor = selected.BackColor;
            SelectedTabAppearance.ForeColor = selected.ForeColor;
            Appearance.BackColor = background.BackColor;
            if (tab.Font != null)
                Font = tab.Font;
            Invalidate();
        }

        /// <summary>
        /// Hides the row of tabs, leaving the page of the selected tab.
        /// </summary>
        public void HideTabHeader(bool hide)
        {
            Style = hide ? UltraTabControlStyle.Wizard : UltraTabControlStyle.Default;
        }
    }
}
