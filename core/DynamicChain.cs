/*
 * Builds the item list of a chain from a cluster expression. The constructor parses the
 * expression, and Filter then gathers candidates, keeps those that pass the cluster's filter,
 * applies an optional top or bottom limit and finally sorts by the cluster's own sort fields. Each
 * ItemInfo in a sorted result is fetched again from the core by its symbol. EqualContent compares
 * a freshly filtered list with the chain's current Content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanralin;

namespace Lanralin.Core
{
    class DynamicChain : ChainNode
    {
        internal Cluster m_Cluster;

        internal DynamicChain(string symbol, string name, string cluster, ICoreServer core) : base(symbol, name)
        {
            m_Cluster = new Cluster(core);

            // A parse failure is only logged, so the chain is still created with whatever the
            // Cluster holds after the failed parse.
            try
            {
                m_Cluster.Parse(cluster);
            }
            catch (Exception exc)
            {
                AceLogger.WriteException(exc, string.Format("Bad dynamic chain {0} cluster: {1}", this.Symbol, cluster));
            }
        }

        private ICoreBase Core 
        {
            get { return (m_Cluster == null) ? null : m_Cluster.Core; }
        }
        private bool HasItem(Item item)
        {
            // Headers and footers are never members. With no filter, every other item is a member.
            // A filter result that is not the boolean true, such as null or a number, rejects the
            // item.
            if ((item is ItemHeader) || (item is ItemFooter))
                return false;

            if (m_Cluster == null)
                return false;

            if (m_Cluster.Filter == null)
                return true;

            var result = m_Cluster.Filter.Eval(new ExpNodeClasterDataField(this.Core, "", item));
            return (result is bool) && (bool)result;
        }

        private List<ItemInfo> SortItems(List<ItemInfo> items, List<string> sortFields)
        {
            if (sortFields == null || sortFields.Count == 0)
                return items;

            List<Cluster.SortItem> sortItems = new List<Cluster.SortItem>();

            foreach (var item in items)
            {
                Cluster.SortItem sortItem = new Cluster.SortItem();
                // Each entry carries the item symbol, branch 0, the shared field list and this
                // cluster, and Sort orders the entries through SortItem's own comparison.
                sortItem.Item = new ClusterElement(item.Symbol, ClusterElementKind.Item, null);
                sortItem.Branch = 0;
                sortItem.SortFields = sortFields;
                sortItem.cluster = this.m_Cluster;
                sortItems.Add(sortItem);
            }

            sortItems.Sort();

            List<ItemInfo> result = new List<ItemInfo>();

            foreach (Cluster.SortItem x in sortItems)
            {
                result.Add(Core.GetItemInfo(x.Item.Symbol, ""));
            }

            return result;
        }

        private List<ItemInfo> FilterTop(List<ItemInfo> items, int count)
        {
            // Returns at most count items in their current order; a count larger than the list
            // keeps every item.
            return new List<ItemInfo>(items.Take(count));
        }

        internal List<ItemInfo> Filter(IEnumerable<ItemInfo> items)
        {
            List<ItemInfo> result = new List<ItemInfo>();
            IEnumerable<ItemInfo> clusterResult = m_Cluster.GetAllItems().Select(x => Core.GetItemInfo(x.Symbol, ""));

            // When the cluster yields no items, the items passed in are used as candidates
            // instead.
            if (clusterResult == null || clusterResult.Count() == 0) clusterResult = items.Select(x => x);
            if (clusterResult == null) return new List<ItemInfo>();
            {

                foreach (var item in clusterResult)
                {
                    if (item == null || item.IsChain)
                        continue;
                    if (HasItem(item))
                        result.Add(item);
                }

                Cluster.TopOperator topOp;
                int topNum;
                string sortField;

                m_Cluster.GetTop(out topOp, out topNum, out sortField);
                if (topOp != Cluster.TopOperator.None)
                {
                    // For Bottom, a trailing minus is appended to the field name before sorting,
                    // and the first topNum items of that ordering are kept.
                    string sort = sortField;
                    if (topOp == Cluster.TopOperator.Bottom)
                        sort += "-";
                    List<string> sortList = new List<string>();
                    sortList.Add(sort);
                    result = FilterTop(SortItems(result, sortList), topNum);
                }

            }
            result = SortItems(result, m_Cluster.SortFields);
            
            return result;
        }

        internal bool EqualContent(List<ItemInfo> content)
        {
            // Order matters: both lists must have the same length, and each position must hold a
            // non-null item equal to the one at the same index in Content.
            if (content.Count != this.Content.Length)
                return false;

            for (int i = 0; i < content.Count; i++)
            {
                if (content[i] == null || !content[i].Equals(this.Content[i]))
                    return false;
            }

            return true;
        }
    }
}
