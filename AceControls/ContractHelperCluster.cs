 /*
  * Builds a sorted synthetic-price query over a list of items and runs it as a CoreClient cluster
  * owned by this object. SetItems composes the query text and passes it to the private SetCluster.
  * SetCluster assigns the new cluster through the Cluster setter, which unregisters any previous
  * cluster under CoreClient's lock and then registers the new one. Updates arrive through
  * OnClusterUpdate but are not acted on.
  */
 using Lanralin.CoreClient;
 using Lanralin.Core;
 using Lanralin;


namespace Solvelin.Ace.UI
{
    public class ContractHelperCluster: IClusterUser
    {
        private SyntheticContractPanel m_Owner;
        private ClientCluster m_Cluster;


        public ContractHelperCluster(SyntheticContractPanel owner)
        {
            m_Owner = owner;
        }

        private void SetCluster(string cluster)
        {
            this.Cluster = CoreClient.Instance.CreateCluster(cluster, this);
            this.Cluster.Enabled = true;
        }

        public void SetItems(ItemList items, string buysell)
        {
            // Symbols are joined with " + " between them, so symbols A and B give "A + B". An
            // empty list leaves nothing between "from" and the sort clause.
            string orda = "";
            foreach (Item item in items)
            {
                if (orda != "")
                    orda += " + ";
                orda += item.Symbol;
            }
            string clus =  "select underlying_synthetic_put:# , name , bid , ask , underlying_synthetic_" + buysell + "_amount , underlying_synthetic_" + buysell + " ";
            string sort = " sortby underlying_synthetic_" + buysell;
            // With buysell "sell" and symbols A and B, the query ends "underlying_synthetic_sell
            // from A + B sortby underlying_synthetic_sell desc headers none,nototal". Any other
            // value sorts ascending.
            if (buysell == "sell")
                sort += " desc";
            string head = " headers none,nototal";
            SetCluster(clus + "from " + orda + sort + head);
        }


        public ClientCluster Cluster
        {
            get
            {
                return m_Cluster;
            }
            set
            {
                if (m_Cluster == value)
                    return;

                lock (CoreClient.Instance.SyncObject)
                {
                    if (m_Cluster != null)
                        CoreClient.Instance.UnRegisterCluster(m_Cluster);

                    m_Cluster = value;

                    if (m_Cluster != null)
                    {
                        // The cluster must have been created with this object as owner; otherwise
                        // an error is logged and an AceException is thrown.
                        if (m_Cluster.Owner != this)
                        {
                            Lanralin.AceLogger.WriteError("ContractCluster Cluster: invalid owner");
                            throw new AceException("ContractCluster Cluster: invalid owner");
                        }
                        CoreClient.Instance.RegisterCluster(m_Cluster, false);
                    }
                }
            }
        }

        public void OnAccountName(string context)
        {
        }

        public void OnClusterError(string err)
        {
        }

        public void OnClusterId(string clusterId)
        {
        }

        public void OnClusterItemsChanged()
        {
        }

        public void OnClusterUpdate(ClusterUpdates updates)
        {
        }

        public void OnHierarchyChanged()
        {
        }

        public void Dispose()
        {
            // Unregistering here stops CoreClient from delivering further updates for this cluster
            // to this object.
            if (m_Cluster != null)
                CoreClient.Instance.UnRegisterCluster(m_Cluster);
            m_Cluster = null;
            m_Owner = null;
        }
    }
}
