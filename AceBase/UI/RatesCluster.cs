using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The rates (last, percent change) of the item chooser's search results: a cluster of the
    /// found items with the rate fields asked for. Each update repaints the rows of the items it
    /// names; GetCell gives a row's last value of a field.
    /// </summary>
    public class RatesCluster : IClusterUser
    {
        [Flags]
        public enum RatesType
        {
            None = 0,
            Last = 1,
            PercentChange = 2,
            All = Last | PercentChange
        }

        private const string LastField = "last_known";
        private const string PercentChangeField = "percentchange";

        private readonly ICoreClient m_CoreClient;
        private readonly ItemChooser m_Owner;
        private Dictionary<string, int> m_Rows = new Dictionary<string, int>();

        public RatesCluster(ICoreClient coreClient, ItemChooser owner, RatesType ratesType)
        {
            m_CoreClient = coreClient;
            m_Owner = owner;
            Cluster = coreClient.CreateCluster("", this);
            SetFields(ratesType);
            coreClient.RegisterCluster(Cluster);
        }

        public ClientCluster Cluster { get; set; }

        private void SetFields(RatesType ratesType)
        {
            var fields = new FieldInfoList();
            if ((ratesType & RatesType.Last) != 0)
                fields.Add(new FieldInfo(LastField, LastField));
            if ((ratesType & RatesType.PercentChange) != 0)
                fields.Add(new FieldInfo(PercentChangeField, PercentChangeField));
            Cluster.Columns.Clear();
            Cluster.AddFields(fields);
        }

        /// <summary>The items (not chains) of the list, in its order, with the rate fields of the type.</summary>
        public void Set(ItemInfoList items, RatesType ratesType)
        {
            var rows = new Dictionary<string, int>();
            var clusterItems = new List<Item>();
            for (int i = 0; i < items.Count; i++)
            {
                ItemInfo info = items[i];
                if (info == null || info.IsChain || string.IsNullOrEmpty(info.Symbol))
                    continue;
                rows[info.Symbol] = i;
                clusterItems.Add(new Item(info.FullSymbol));
            }
            m_Rows = rows;
            Cluster.Clear();
            SetFields(ratesType);
            Cluster.AddRange(clusterItems);
        }

        /// <summary>The last update of the item's field, or null when none came yet.</summary>
        public ClusterCellUpdate GetCell(string symbol, string field)
        {
            return Cluster.GetLastUpdatedCell(new Item(symbol), new Field(field));
        }

        public void OnClusterUpdate(ClusterUpdates updates)
        {
            var rows = m_Rows;
            var changed = new HashSet<int>();
            foreach (ClusterCellUpdate cell in updates.Cells)
            {
                int row;
                if (cell.Item != null && cell.Item.Symbol != null && rows.TryGetValue(cell.Item.Symbol, out row))
                    changed.Add(row);
            }
            if (changed.Count == 0 || !m_Owner.IsHandleCreated || m_Owner.IsDisposed)
                return;
            m_Owner.BeginInvoke(new Action(() =>
            {
                foreach (int row in changed.OrderBy(r => r))
                    m_Owner.OnItemRateChanged(row);
            }));
        }

        public void OnClusterItemsChanged()
        {
        }

        public void OnClusterError(string err)
        {
        }

        public void OnHierarchyChanged()
        {
        }

        public void OnClusterId(string clusterId)
        {
        }

        public void OnAccountName(string context)
        {
        }
    }
}
