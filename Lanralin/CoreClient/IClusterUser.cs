/*
 * Callback contract for objects holding a ClientCluster: they receive its updates, item and
 * hierarchy changes, errors, cluster id and account name.
 */
using Lanralin.Core;

namespace Lanralin.CoreClient
{
    public interface IClusterUser
    {
        ClientCluster Cluster
        {
            get;
            set;
        }
        void OnClusterUpdate(ClusterUpdates updates);

        void OnClusterItemsChanged();

        void OnClusterError(string err);

        void OnHierarchyChanged();
        void OnClusterId(string clusterId);

        void OnAccountName(string context);
    }
}
