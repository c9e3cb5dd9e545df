 /*
  * Tracks a two-cell contract row from a CoreClient cluster. The caller passes a cluster query to
  * SetCluster. The Cluster setter registers the new cluster with CoreClient while holding
  * CoreClient's shared lock. OnClusterUpdate moves each update onto the AceBar UI thread, reads
  * the Call and Put items from row 1, and then hands the update to the owning panel. Dispose
  * unregisters the cluster and drops the owner, so later updates are not forwarded.
  */
 using System;
 using Lanralin.CoreClient;
 using Lanralin.Core;
 using Lanralin;


namespace Solvelin.Ace.UI
{
    public class ContractCluster: IClusterUser
    {
        private SyntheticContractPanel m_Owner;
        private Item m_CallItem;
        private Item m_PutItem;
        private ClientCluster m_Cluster;


        public ContractCluster(SyntheticContractPanel owner)
        {
            m_Owner = owner;
        }

        public void SetCluster(string cluster)
        {
            // The cluster is created with this object as its owner, which the setter checks, and
            // it is enabled only after the setter has registered it.
            this.Cluster = CoreClient.Instance.CreateCluster(cluster, this);
            this.Cluster.Enabled = true;
        }


        public Item Call
        {
            get { return m_CallItem; }
        }

        public Item Put
        {
            get { return m_PutItem; }
        }


        public ClientCluster Cluster
        {
            get
            {
                return m_Cluster;
            }
            set
            {
                // Assigning the cluster that is already held returns early, so it is not
                // unregistered and then registered again.
                if (m_Cluster == value)
                    return;

                // The old cluster is unregistered and the new one registered under CoreClient's
                // lock, so the swap cannot interleave with other code holding that lock.
                lock (CoreClient.Instance.SyncObject)
                {
                    if (m_Cluster != null)
                        CoreClient.Instance.UnRegisterCluster(m_Cluster);

                    m_Cluster = value;

                    if (m_Cluster != null)
                    {
                        // A cluster owned by another object is rejected by logging an error and
                        // throwing an AceException.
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
            // Updates may arrive off the UI thread. The delegate re-enters this method through
            // Invoke, which waits until the AceBar thread has run it.
            if (MziGui.Application.AceBar.InvokeRequired == true)
            {
                Action del = delegate()
                {
                    OnClusterUpdate(updates);
                    return;
                };
                MziGui.Application.AceBar.Invoke(del);
                return;
            }
            foreach (ClusterCellUpdate cell in updates.Cells)
            {
                // Only row 1 is read. Column 0 supplies the call item as given, while column 1
                // builds a new put Item from the cell's value.
                if (cell.RowIndex == 1)
                {
                    if (cell.ColumnIndex == 0)
                        m_CallItem = cell.Item;
                    else if (cell.ColumnIndex == 1)
                        m_PutItem = new Item(cell.Value);
                }
            }

            // After Dispose the owner is null, so updates are no longer passed to the panel.
            if (m_Owner != null)
                m_Owner.OnContractClusterUpdate(updates, this);
        }

        public void OnHierarchyChanged()
        {
        }

        public void Dispose()
        {
            if (m_Cluster != null)
                CoreClient.Instance.UnRegisterCluster(m_Cluster);
            m_Cluster = null;
            m_Owner = null;
        }
    }
}
