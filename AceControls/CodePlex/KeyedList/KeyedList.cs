using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Web.UI;
using System.Runtime.InteropServices;
using Solvelin.Ace.UI;

namespace CodePlex.KeyedList
{
    #region Key<T1,T2>

    /// <summary>
    /// Compound key composed of two key fields
    /// </summary>
    /// <typeparam name="T1">Type of first key field</typeparam>
    /// <typeparam name="T2">Type of second key field</typeparam>
    /// <remarks>Keys are equatable (for equality).</remarks>
    public struct Key<T1, T2> : IEquatable<Key<T1, T2>>
    {
        /// <summary>
        /// One comparer per closed generic type, shared by every key of that type. It is used for
        /// both hashing and equality, so the two always agree.
        /// </summary>
        private static KeyEqualityComparer<T1, T2> _comparer;

        private T1 _keyValue1;
        private T2 _keyValue2;

        static Key()
        {
            Key<T1, T2>._comparer = new KeyEqualityComparer<T1, T2>();
        }

        /// <summary>
        /// Static equality comparer for Key<typeparamref name="T1"/>, <typeparamref name="T2"/>>
        /// </summary>
        public static KeyEqualityComparer<T1, T2> Comparer
        {
            get
            {
                return Key<T1, T2>._comparer;
            }
        }

        /// <summary>
        /// Initialize a new instance
        /// </summary>
        /// <param name="keyValue1">Specify first key field value</param>
        /// <param name="keyValue2">Specify second key field value</param>
        public Key(T1 keyValue1, T2 keyValue2)
        {
            _keyValue1 = keyValue1;
            _keyValue2 = keyValue2;
        }

        /// <summary>
        /// The first key field value
        /// </summary>
        public T1 Value1
        {
            get { return _keyValue1; }
        }

        /// <summary>
        /// The second key field value
        /// </summary>
        public T2 Value2
        {
            get { return _keyValue2; }
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        public override int GetHashCode()
        {
            // Same hash as Comparer.GetHashCode, so a key lands in the same bucket with either the
            // default comparer or Comparer.
            return Key<T1, T2>._comparer.GetHashCode(this);
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        public override bool Equals(object other)
        {
            // Null or any other type is unequal. A boxed Key<T1,T2> is unboxed and compared field
            // by field.
            return (other is Key<T1, T2>)
                ? Key<T1, T2>._comparer.Equals(this, (Key<T1,T2>)other)
                : false;
        }

        #region IEquatable<Key<T1,T2>> Members

        /// <summary>
        /// Equality comparer
        /// </summary>
        public bool Equals(Key<T1, T2> other)
        {
            return Key<T1, T2>._comparer.Equals(this, other);
        }

        #endregion
    }

    #endregion

    #region KeyedList<TKey, TItem>

    /// <summary>
    /// List with a primary key implemented as a Dictionary
    /// </summary>
    /// <typeparam name="TKey">primary key type</typeparam>
    /// <typeparam name="TItem">list item type</typeparam>
    [Serializable]
    [ComVisible(false)]
    [DebuggerDisplay("Count = {Count}")]
    public class KeyedList<TKey, TItem> :
        KeyedCollection<TKey, TItem>, IList<TItem>, INotifyCollectionChanged, INotifyPropertyChanged
        where TItem: SecRecord
    {
        #region code to determine if TItem implements IKeyedItem<TKey> and get the key for use in collection

        // static initialization of the KeyForItemDelegate,
        // which is used to KeyForItem(TItem item) when creating
        // and initializing the KeyedCollection
       private static Exception s_initializerKeyDelegateException;
        private static GetKeyForItemDelegate<TKey, TItem> s_getKeyForItemDelegate;

        /// <summary>
        /// Per instance, so a constructor-supplied delegate can replace the one found for TItem.
        /// </summary>
        private GetKeyForItemDelegate<TKey, TItem> _getKeyForItemDelegate;

        /// <summary>
        /// Errors from finding a default key are kept until a list actually needs that default.
        /// Lists built with their own delegate therefore still work for item types that have no
        /// findable key.
        /// </summary>
        private void CheckRepressedKeyDelegateException()
        {
            if (s_initializerKeyDelegateException != null)
            {
                throw s_initializerKeyDelegateException;
            }
        }

        /// <summary>
        /// Runs once per closed type. InitializeKeyForItemDelegate stores failures instead of
        /// throwing, since an exception here would surface as TypeInitializationException on every
        /// later use of the type.
        /// </summary>
        static KeyedList()
        {
            InitializeKeyForItemDelegate();
        }

        /// <summary>
        /// static initializer for the InitializeKeyForItemDelegate
        /// </summary>
        private static void InitializeKeyForItemDelegate()
        {
            try
            {
                Type typeofItem = typeof(TItem);
                Type typeofKey = typeof(TKey);

                // Use IKeyedItem (generic) to perform the operation
                foreach (Type t in typeofItem.GetInterfaces())
                {
                    // An IKeyedItem<TKey> implementation takes priority, and the attribute scan
                    // below is skipped.
                    if (t.Equals(typeof(IKeyedItem<TKey>)))
                    {
                        s_getKeyForItemDelegate = delegate(TItem obj)
                        {
                            return ((IKeyedItem<TKey>)obj).Key;
                        };
                        return;
                    }
                }

                // we need to find a natural key in the item (for single-key items only),
                // using reflection on TItem
                PropertyInfo[] itemproperties = typeofItem.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                bool haveBestMatchProperty = false;
                PropertyInfo keyProperty = null;
                foreach (PropertyInfo pi in itemproperties)
                {
                    // Indexers and write-only properties can't yield a key.
                    if (!pi.CanRead || pi.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }
                    // The property type must be exactly TKey; a derived or convertible type is not
                    // considered.
                    if (!typeofKey.Equals(pi.PropertyType))
                    {
                        continue;
                    }
                    foreach (DataObjectFieldAttribute attr in pi.GetCustomAttributes(typeof(DataObjectFieldAttribute), true))
                    {
                        if (attr != null && attr.PrimaryKey)
                        {
                            // A second primary-key property of type TKey is ambiguous, so no
                            // default delegate is set and the error is recorded.
                            if (haveBestMatchProperty)
                            {
                                s_initializerKeyDelegateException = new ApplicationException(
                                    SR.Error_TooManyPrimaryKeyProperties(typeofItem, typeofKey));
                                return;
                            }
                            keyProperty = pi;
                            haveBestMatchProperty = true;
                        }
                    }
                }

                if (haveBestMatchProperty && keyProperty != null)
                {
                    s_getKeyForItemDelegate = delegate(TItem item)
                    {
                        // Reads the property by reflection on every key lookup.
                        return (TKey)keyProperty.GetValue(item, null);
                    };
                }
                else
                {
                    // With no IKeyedItem and no primary-key property of type TKey, only lists
                    // given an explicit delegate can be built.
                    s_initializerKeyDelegateException = new ApplicationException(
                        SR.Error_ItemNotValidAsKeyedItemByDefault(typeofItem, typeofKey));
                }
            }
            catch (Exception ex)
            {
                // Reflection failures are also deferred to the constructor.
                s_initializerKeyDelegateException = ex;
            }
        }
        #endregion

        /// <summary>
        /// Extract key from item using the method set in the constructor
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected sealed override TKey GetKeyForItem(TItem item)
        {
            // Called by the base class on add, replace and key lookups by item. The delegate is
            // fixed at construction.
            return _getKeyForItemDelegate.Invoke(item);
        }

        /// <summary>
        /// Initializes a new instance of the KeyedList class that uses the default equality comparer, delegate, and creation threshold.
        /// </summary>
        /// <remarks>
        /// The default delegate is found by using reflection and/or interface cast on the generic type TItem
        /// See InitializeKeyForItemDelegate().  The default creation threshold is zero which
        /// indicates that a Dictionary<,> should be created immediately when adding the first item.
        /// </remarks>
        public KeyedList()
            :this(null,null,0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the KeyedList class that uses an custom delegate that extracts the key from the item,
        /// the default equality comparer and default creation threshold.
        /// </summary>
        /// <param name="keyForItemDelegate">The delegate that selects the key from an item.
        /// if not specified, the delegate will be created by reflection and/or interface cast on the generic type TItem. 
        /// See InitializeKeyForItemDelegate()</param>
        /// <remarks>The default creation threshold is zero which
        /// indicates that a Dictionary<,> should be created immediately when adding the first item.</remarks>
        public KeyedList(GetKeyForItemDelegate<TKey, TItem> keyForItemDelegate)
            : this(null, keyForItemDelegate, 0)
        {
        }

        /// <summary>
        /// Initialize a new instance of the KeyedList class that uses a custom equality comparer
        /// and the default creation threshold and the natural key extractor through reflection or interface cast on TItem
        /// </summary>
        /// <param name="comparer">The IEqualityComparer implementation to use when comparing keys.
        /// if not specified, the default implementation for type TKey is used.</param>
        /// <remarks>The default natural key extractor is found by using reflection and/or interface cast on the generic type TItem. 
        /// See InitializeKeyForItemDelegate().  The default creation threshold is zero which
        /// indicates that a Dictionary<,> should be created immediately when adding the first item.</remarks>
        public KeyedList(IEqualityComparer<TKey> comparer)
            : this(comparer, null, 0)
        {
        }
        /// <summary>
        /// Initialize a new instance of the KeyedList class that uses the default equality comparer,
        /// the default natural key extractor through reflection or interface cast,
        /// and with a specified creation threshold
        /// </summary>
        /// <param name="dictionaryCreationThreshold">The integer threshold at whis a Dictionary will be created.
        /// A value of zero indicates that the creation will be immediate when adding the first item.
        /// A value of -1 indicates that the Dictionary will never be created.
        /// If the threshold is greater than zero, the KeyedList will contain  only the linear find functionality
        /// of the Collection or List until the Dictionary is created.</param>
        /// <remarks>The default natural key extractor is found by using reflection and/or interface cast on the generic type TItem. 
        /// See InitializeKeyForItemDelegate().</remarks>
        public KeyedList(int dictionaryCreationThreshold)
            : this(null, null, dictionaryCreationThreshold)
        {
        }
        public KeyedList(IEqualityComparer<TKey> comparer, GetKeyForItemDelegate<TKey, TItem> keyForItemDelegate)
            : this(comparer, keyForItemDelegate, 0)
        {
        }

        /// <summary>
        /// A null comparer means the default for TKey. Threshold 0 builds the dictionary on the
        /// first add, and -1 never builds it.
        /// </summary>
        public KeyedList(IEqualityComparer<TKey> comparer, GetKeyForItemDelegate<TKey, TItem> keyForItemDelegate, int dictionaryCreationThreshold)
            : base(comparer, dictionaryCreationThreshold)
        {
            if (keyForItemDelegate != null)
            {
                _getKeyForItemDelegate = keyForItemDelegate;
            }
            else
            {
                // Only here does a failure from finding the default key surface, as the exception
                // that was stored.
                CheckRepressedKeyDelegateException();
                _getKeyForItemDelegate = s_getKeyForItemDelegate;
            }
        }

        /// <summary>
        /// Remove item from the collection
        /// </summary>
        /// <param name="item">The TItem to remove</param>
        /// <returns>True if removed, false if not found.</returns>
        /// <remarks>This method is declared with the same name as the interface requirement in IList.
        /// However, in .NET2.0 the Collection and KeyedCollection classes define a non-Interface-implicit
        /// Remove(TKey key) which makes this Remove non-polymorphoic.  We can call this Remove on a KeyedList
        /// reference, but we cannot call it correctly on a generic IList reference.  Its behavior is undefined.</remarks>
        public new bool Remove(TItem item)
        {
            // Null gives false rather than throwing. Removal is by key, so any stored item with
            // the same key is removed, not necessarily this instance.
            return Equals(item, null) ? false : Remove(GetKeyForItem(item));
        }

        /// <summary>
        /// Remove item from collection by calling polymorphic override in Remove(TItem item).
        /// This method exists for the same reason the Remove method exists: the KeyedCollection
        /// method Remove(TKey key) hides the appropriate behavior desired when polymorphically
        /// calling IList.Remove(TItem item).  This method ensures that IList.Remove that accepts
        /// an TItem will affect the list as defined by the List class itself.
        /// </summary>
        /// <param name="item">The item to remove</param>
        /// <returns>True if removed, false if not found.</returns>
        bool ICollection<TItem>.Remove(TItem item) { return Remove(item); }

        /// <summary>
        /// Does the list contain an item that is
        /// equal to a specified item
        /// </summary>
        /// <param name="item">The item to test for equality</param>
        /// <returns>true if contains; false if does not contain</returns>
        public new bool Contains(TItem item)
        {
            // Matches by key, not by reference: a different instance with the same key counts as
            // contained.
            return Equals(item, null) ? false : Contains(GetKeyForItem(item));
        }

        /// <summary>
        /// Does the list contain an item that is
        /// equal to a specified item
        /// </summary>
        /// <param name="item">The item to test for equality</param>
        /// <returns>true if contains; false if does not contain</returns>
        /// <remarks>
        /// This method exists because the KeyedCollection defined a Contains(TItem item) that is
        /// not inherited polymorphically from List.  This method exists to allow Contains(TItem item)
        /// to call the polymorphic override in generic IList.Contains(TITem item).
        /// </remarks>
        bool ICollection<TItem>.Contains(TItem item) { return Contains(item); }

        #region IndexOf(TKey key)

        /// <summary>
        /// Index of specified item
        /// </summary>
        /// <param name="key">The key of item for which you want the index</param>
        /// <returns>Index of item; -1 if not found</returns>
        public int IndexOf(TKey key)
        {
            TItem item;
            return TryGetValue(key, out item) ? IndexOf(item) : -1;
        }

        #endregion

        #region TryGetValue

        /// <summary>
        /// Try to get the item for the key in a safe way, i.e., without an exception.
        /// </summary>
        /// <param name="key">The key of the item to retrieve</param>
        /// <param name="value">variable to hold the value of the target item</param>
        /// <returns>true if the item was found, false if not found</returns>
        public bool TryGetValue(TKey key, out TItem value)
        {
            // Two lookups without a lock. A missing key gives default(TItem) and false.
            if (Contains(key))
            {
                value = this[key];
                return true;
            }
            else
            {
                value = default(TItem);
                return false;
            }
        }

        #endregion

        public void AddRange(IEnumerable<TItem> collection)
        {
            // The lock is held across the whole batch; Add takes the same lock again, which
            // Monitor allows on the owning thread. Each item still raises its own notifications,
            // and a null collection throws.
            lock (((ICollection)this).SyncRoot)
            {
                foreach (TItem item in collection)
                    Add(item);
            }
        }

        public new void Clear()
        {
            // Notifications are raised after the lock is released, unlike Add. Reset tells views
            // to reload everything, and a null property name means all properties changed.
            lock(((ICollection)this).SyncRoot)
            {
                base.Clear();
            }
            
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(null);
        }

        public new void Add(TItem t)
        {
            lock (((ICollection)this).SyncRoot)
            {
                // Cleared before adding, so a new item shows headers only if the step below picks
                // it. If base.Add throws on a duplicate key, the item keeps this change.
                t.ShowHeaders = false;

                // KeyedCollection rejects a key already present with ArgumentException.
                base.Add(t);

                // Notifications go out while the lock is held, and OnCollectionChanged waits for
                // each handler to return.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, t));
                OnPropertyChanged(null);

                // Rule kept by Add: the first item in list order with a nonzero Position is the
                // only one showing headers. With no such item nothing changes, and if it already
                // shows them nothing is touched.
                TItem main = Find(x => x.Position != 0);
                if (main == null) // Details Detection
                    return;

                if (main.ShowHeaders)
                    return;
                
                // Every item, including the new one, is reset and told to refresh before the
                // chosen one is set.
                foreach (TItem obj in this)
                {
                    obj.ShowHeaders = false;
                    obj.OnPropertyChanged(String.Empty);
                }

                main.ShowHeaders = true;
                main.OnPropertyChanged(String.Empty);
            }
        }
        public bool Exists(Predicate<TItem> match)
        {
            // Items is the List<TItem> the Collection base creates by default, so the cast holds.
            // These helpers take no lock.
            return ((List<TItem>)Items).Exists(match);
        }

        public TItem Find(Predicate<TItem> match)
        {
            return ((List<TItem>)Items).Find(match);
        }

        public List<TItem> FindAll(Predicate<TItem> match)
        {
            return ((List<TItem>)Items).FindAll(match);
        }

        public List<TOutput> ConvertAll<TOutput>(Converter<TItem, TOutput> converter)
        {
            return ((List<TItem>)Items).ConvertAll<TOutput>(converter);
        }

        public TItem[] ToArray()
        {
            return ((List<TItem>)Items).ToArray();
        }

        public bool TrueForAll(Predicate<TItem> match)
        {
            return ((List<TItem>)Items).TrueForAll(match);
        }

        #region INotifyCollectionChanged Members

        /// <summary>
        /// Occurs when an item is added or the list is cleared. 
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raises the CollectionChanged event to any listeners,
        /// on the listener's own thread where it has one.
        /// </summary>
        public void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            
            // Each handler runs on the thread its target belongs to. Dispatch is decided by the
            // delegate's Target, so a static handler, or a lambda whose target is a closure
            // object, is called directly on the raising thread.
            if (CollectionChanged == null) return;
            foreach (Delegate _delegate in CollectionChanged.GetInvocationList())
            {
                var handler = (NotifyCollectionChangedEventHandler)_delegate;
                var dispatcherObject = _delegate.Target as System.Windows.Threading.DispatcherObject;
                var synchronizeInvoke = _delegate.Target as ISynchronizeInvoke;
                if (dispatcherObject != null)
                {
                    // Dispatcher.Invoke blocks until the handler finishes and runs inline when
                    // already on that dispatcher's thread. Exceptions from WPF handlers are
                    // swallowed so the rest still run. Exceptions from Windows Forms and direct
                    // handlers reach the caller and stop later handlers.
                    dispatcherObject.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal, 
                        new System.Threading.ThreadStart(()=> 
                        {
                        try
                        {
                            handler(this, e);
                        }
                        catch(System.Exception)
                        {
                        }
                        }));
                }
                else if (synchronizeInvoke != null)
                {
                    // support for rich clients Windows.Forms
                    synchronizeInvoke.Invoke(_delegate, new object[] { this, e });
                }
                else
                {
                    // no other thread consideration (for console apps)
                    // invoke handler directly
                    handler(this, e);
                }

            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when the list changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event to any listeners.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            // Raised on the calling thread with no marshalling, unlike CollectionChanged.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }

    #endregion

    #region KeyEqualityComparer<T1,T2>

    /// <summary>
    /// Compound key equality comparer for Key<T1,T2>
    /// </summary>
    /// <typeparam name="T1">Type of first key field</typeparam>
    /// <typeparam name="T2">Type of second key field</typeparam>
    public class KeyEqualityComparer<T1, T2> : EqualityComparer<Key<T1, T2>>
    {
        private static IEqualityComparer<T1> _comparer1;
        private static IEqualityComparer<T2> _comparer2;

        static KeyEqualityComparer()
        {
            KeyEqualityComparer<T1, T2>._comparer1 = EqualityComparer<T1>.Default;
            KeyEqualityComparer<T1, T2>._comparer2 = EqualityComparer<T2>.Default;
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        public override int GetHashCode(Key<T1,T2> obj)
        {
            // XOR of the field hashes. When T1 and T2 are the same type, (a, b) and (b, a) hash
            // alike and (a, a) hashes to 0; Equals still tells them apart.
            return KeyEqualityComparer<T1,T2>._comparer1.GetHashCode(obj.Value1)
                ^ KeyEqualityComparer<T1,T2>._comparer2.GetHashCode(obj.Value2);
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        public override bool Equals(Key<T1, T2> x, Key<T1, T2> y)
        {
            // Both fields must match under their default comparers.
            return KeyEqualityComparer<T1,T2>._comparer1.Equals(x.Value1, y.Value1) && 
                KeyEqualityComparer<T1,T2>._comparer2.Equals(x.Value2, y.Value2);
        }
    }

    #endregion
}

namespace CodePlex.KeyedList
{
    internal static class SR
    {
        internal static string Error_TooManyPrimaryKeyProperties(Type itemType, Type keyType)
        {
            return String.Format("Error_TooManyPrimaryKeyProperties", itemType.FullName, keyType.FullName);
        }

        internal static string Error_ItemNotValidAsKeyedItemByDefault(Type itemType, Type keyType)
        {
            return String.Format("Error_ItemNotValidAsKeyedItemByDefault", itemType.FullName, keyType.FullName);
        }
    }
}
