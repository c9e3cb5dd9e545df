namespace Solvelin.Ace.UI
{
    using System;
    using Lanralin;
    using Lanralin.CoreClient;

    /// <summary>
    /// This class manages a cluster for the get ns, the namespace informatations
    /// </summary>
    internal class NsCluster : IClusterUser
    {
        private HtmlYieldCurveControl m_Owner;
        private string m_Id;
        private string m_Name;
        private ClientCluster m_Cluster;

        /// <summary>
        /// Initializes a new instance of the <see cref="NsCluster" /> class.
        /// </summary>
        /// <param name="id">identifier of the ns</param>
        /// <param name="name">display name of the NS</param>
        /// <param name="cluster">name of the cluster</param>
        /// <param name="owner">owner used to update items</param>
        internal NsCluster(string id, string name, string cluster, HtmlYieldCurveControl owner)
        {
            this.m_Id = id;
            this.m_Name = name;
            this.m_Owner = owner;
            // The cluster is created with this instance as its user, so the setter's owner check
            // passes; it is registered before Enabled is set.
            this.Cluster = CoreClient.Instance.CreateCluster(cluster, this);
            this.Cluster.Enabled = true;
        }

        #region IClusterUser members

        /// <summary>
        /// Gets/Sets the cluster tied to this control
        /// </summary>
        public ClientCluster Cluster
        {
            get
            {
                return this.m_Cluster;
            }

            set
            {
                // Assigning the cluster already held returns early, so it is never unregistered
                // and registered again.
                if (this.m_Cluster == value)
                {
                    return;
                }

                // Unregister, swap and register run under the client's shared lock, so no other
                // thread sees the old and new clusters registered together.
                lock (CoreClient.Instance.SyncObject)
                {
                    // Unregister existing cluster
                    if (this.m_Cluster != null)
                    {
                        CoreClient.Instance.UnRegisterCluster(this.m_Cluster);
                    }

                    this.m_Cluster = value;

                    // Register new cluster
                    if (this.m_Cluster != null)
                    {
                        // Only a cluster created for this user may be registered; otherwise the
                        // error is logged and thrown after the field has already been replaced and
                        // the old cluster unregistered.
                        if (this.m_Cluster.Owner != this)
                        {
                            AceLogger.WriteError("ContractCluster Cluster: invalid owner");
                            throw new AceException("ContractCluster Cluster: invalid owner");
                        }

                        CoreClient.Instance.RegisterCluster(this.m_Cluster, false);
                    }
                }
            }
        }

        /// <summary>
        /// Account name event, we don't need it, reimplemented to be satisfied with the interface
        /// </summary>
        /// <param name="context">name of the account (not used)</param>
        public void OnAccountName(string context)
        {
        }

        /// <summary>
        /// Error handling of the cluster, do nothing
        /// </summary>
        /// <param name="err">Error messag</param>
        public void OnClusterError(string err)
        {
        }

        /// <summary>
        /// Id of the cluster received from the broker
        /// </summary>
        /// <param name="clusterId">The cluster identifier</param>
        public void OnClusterId(string clusterId)
        {
            // The view is told the namespace is ready only once the broker assigns the cluster id,
            // not at construction.
            this.m_Owner.OnNewNsCluster(this.m_Id, this.m_Name);
        }

        /// <summary>
        /// content of the cluster has changed, we don't need it, reimplemented to be satisfied with the interface
        /// </summary>
        public void OnClusterItemsChanged()
        {
        }

        /// <summary>
        /// Updates, notifies the state of items and updates of items to the user
        /// </summary>
        /// <param name="updates">updated items and their new state</param>
        public void OnClusterUpdate(ClusterUpdates updates)
        {
            // Updates may arrive on a non-UI thread; the call re-enters itself through the
            // application bar's Invoke, which blocks the caller until the UI thread has handled
            // them.
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                Action uiCall = () =>
                {
                    this.OnClusterUpdate(updates);
                };

                MziGui.Application.AceBar.Invoke(uiCall);
            }
            else
            {
                this.m_Owner.OnNsClusterUpdates(this.m_Id, updates);
            }
        }

        /// <summary>
        /// Hierarchy event, we don't need it. Reimplemented to be satisfied with the interface
        /// </summary>
        public void OnHierarchyChanged()
        {
        }

        /// <summary>
        /// Dispose method to release resources
        /// </summary>
        public void Dispose()
        {
            // Unregistering does not go through the setter, so it takes no lock; clearing the
            // owner stops this instance from updating the view afterwards.
            if (this.m_Cluster != null)
            {
                CoreClient.Instance.UnRegisterCluster(this.m_Cluster);
            }

            this.m_Cluster = null;
            this.m_Owner = null;
        }

        #endregion
    }
}
