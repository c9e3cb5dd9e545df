using System;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The item and its index of a change to a collection.
    /// </summary>
    public class CollectionEventArgs<T> : EventArgs
    {
        public CollectionEventArgs(T item, int index)
        {
            Item = item;
            Index = index;
        }

        public T Item { get; private set; }
        public int Index { get; private set; }
    }

    /// <summary>
    /// A saveable collection that tells after each item is inserted or removed; replacing an item
    /// is a removal and an insertion, and clearing removes the items one by one.
    /// </summary>
    [Serializable()]
    public class AceCollectionWithEvents<T> : AceCollection<T>
    {
        public event EventHandler<CollectionEventArgs<T>> AfterInsert;
        public event EventHandler<CollectionEventArgs<T>> AfterRemove;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (AfterInsert != null)
                AfterInsert(this, new CollectionEventArgs<T>(item, index));
        }

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            base.SetItem(index, item);
            if (AfterRemove != null)
                AfterRemove(this, new CollectionEventArgs<T>(old, index));
            if (AfterInsert != null)
                AfterInsert(this, new CollectionEventArgs<T>(item, index));
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            if (AfterRemove != null)
                AfterRemove(this, new CollectionEventArgs<T>(item, index));
        }

        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveItem(Count - 1);
            base.ClearItems();
        }
    }
}
