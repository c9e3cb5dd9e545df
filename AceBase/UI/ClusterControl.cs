using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The part of a chooser that lists the cluster of the control the chooser serves: its items
    /// and chains, by name. Initialize reads it again (the chooser calls it when it is shown or
    /// serves another control); with no control, or one without a cluster, the list is empty.
    /// </summary>
    public class ClusterControl : AceControlBase
    {
        private readonly ListBox m_List = new ListBox();

        public ClusterControl()
        {
            m_List.Dock = DockStyle.Fill;
            m_List.BorderStyle = BorderStyle.None;
            m_List.IntegralHeight = false;
            Controls.Add(m_List);
        }

        public override bool Initialize()
        {
            m_List.Items.Clear();
            var served = (Parent as ChooserBase)?.OriginatingChoosable as IClusterUser;
            ClientCluster cluster = served?.Cluster;
            if (cluster == null)
                return false;
            foreach (ClusterElement e in cluster.Elements)
            {
                if (e.Kind != ClusterElementKind.Item && e.Kind != ClusterElementKind.Chain)
                    continue;
                string name = CoreClient.Instance.GetItemName(e.Symbol);
                m_List.Items.Add(string.IsNullOrEmpty(name) ? e.Symbol : name);
            }
            return true;
        }

        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();
            AceSkinManager.SimpleApplyDrawStyle(m_List, GetDrawStyle());
        }
    }
}
