namespace CodePlex.KeyedList
{
    /// <summary>Gives the key of an item of a KeyedList.</summary>
    public delegate TKey GetKeyForItemDelegate<TKey, TItem>(TItem item);

    /// <summary>An item that knows its KeyedList key.</summary>
    public interface IKeyedItem<TKey>
    {
        TKey Key { get; }
    }
}
