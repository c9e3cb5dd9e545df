using System.ComponentModel;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The tool that picks the message sources a messages control shows: the sources tree, whose
    /// checked sources are the control's SourcesToShow. Its menu adds, deletes and renames groups
    /// and brings the server's sources back.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("מקורות הודעות", "בחירת מקורות הודעות", "RssChooser.png", MziControlUsage.Chooser)]
    [ObjectBrowserUsage(ObjectBrowserUsage.Chooser)]
    [AceBridge(AceBridgeType.None)]
    public class MessagesSourceChooser : AceControlBase
    {
        private readonly MessagesSourcesTree m_Tree;
        private ILanralinMessageSourcesConfigurable m_SelectedSourcesConfigurable;

        public MessagesSourceChooser()
        {
            m_Tree = new MessagesSourcesTree { Dock = DockStyle.Fill };
            Controls.Add(m_Tree);
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            menu.Items.Add("קבוצה חדשה", null, (s, e) => m_Tree.HandleAddGroupMenuItemClick());
            menu.Items.Add("שנה שם", null, (s, e) => m_Tree.HandleRenameMenuItemClick());
            menu.Items.Add("מחק", null, (s, e) => m_Tree.HanldeDeleteMenuItemClick());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("שחזר את מקורות השרת", null, (s, e) => m_Tree.HandleServerFeedsMIClick());
            m_Tree.ContextMenuStrip = menu;
        }

        /// <summary>The control whose sources the tree checks; its sources are shown checked.</summary>
        public ILanralinMessageSourcesConfigurable SelectedSourcesConfigurable
        {
            get { return m_SelectedSourcesConfigurable; }
            set
            {
                m_SelectedSourcesConfigurable = value;
                if (value?.Props != null)
                    m_Tree.ReflectProperties(value.Props);
                else
                    m_Tree.UncheckAll();
            }
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            m_Tree.OnSkinChanged();
        }
    }
}
