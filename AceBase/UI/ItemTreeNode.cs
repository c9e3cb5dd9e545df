using System;
using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A node of the item chooser's tree: an item, or a chain whose content the core gives when the
    /// node is first expanded (QueryChildren). Until then a chain holds one empty node, so the tree
    /// shows it can be opened.
    /// </summary>
    public class ItemTreeNode : TreeNode
    {
        private readonly ICoreClient m_CoreClient;

        public ItemTreeNode(ItemInfo item, ICoreClient coreClient)
            : base(string.IsNullOrEmpty(item.Name) ? item.Symbol : item.Name)
        {
            Item = item;
            m_CoreClient = coreClient;
            ImageKey = SelectedImageKey = GetImageKey(item);
            if (item.IsChain)
                Nodes.Add(new TreeNode());
        }

        public ItemInfo Item { get; private set; }

        public bool ChildrenQueried { get; private set; }

        /// <summary>The key of the chooser's image list the item is shown with.</summary>
        public static string GetImageKey(ItemInfo item)
        {
            if (item.IsChain)
                return "Chain";
            switch (item.ItemType)
            {
                case ItemType.Stock: return "Stock";
                case ItemType.Trash:
                case ItemType.Bond: return "Bond";
                case ItemType.Option: return "Option";
                case ItemType.Currency: return "Currency";
                default: return "Other";
            }
        }

        /// <summary>Replaces the node's children by the chain's content, as the core gives it now.</summary>
        public void QueryChildren()
        {
            ChildrenQueried = true;
            Nodes.Clear();
            if (!Item.IsChain)
                return;
            ChainNode chain = m_CoreClient.GetChain(Item.Symbol);
            if (chain == null || chain.Content == null)
                return;
            foreach (ItemInfo child in chain.Content)
            {
                if (child != null)
                    Nodes.Add(new ItemTreeNode(child, m_CoreClient));
            }
        }

        /// <summary>The node of the symbol among this node and the children loaded so far, or null.</summary>
        public ItemTreeNode FindItem(string symbol)
        {
            if (string.Equals(Item.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                return this;
            if (!ChildrenQueried)
                return null;
            foreach (TreeNode node in Nodes)
            {
                ItemTreeNode found = (node as ItemTreeNode)?.FindItem(symbol);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
