/*
 * Provides two thread-safe keyed containers. SafeDictionary wraps a NoThrowDictionary and takes
 * the inner dictionary's SyncRoot around every member. Its key and value lists are copies, so
 * callers never hold a live view. SafeKeyedCollection extends SynchronizedKeyedCollection from
 * System.ServiceModel and takes each item's key from IKeyedCollectionItem.Key. Its key indexer
 * returns null instead of throwing on a missing key, and its setter either replaces or appends.
 * Until the base class has built its lookup dictionary, key lookups fall back to a linear scan
 * that uses the stored comparer.
 */
namespace DALTALIX.Collections.Generic
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System;



    /// <summary>
    /// This is a version of the 'Dictionary&lt;tKey,tValue&gt;' that is 
    /// synchronized, which is to say thread-safe in the way it handles
    /// access.
    /// 
    /// In addition, various overloads of 'Add' throw an exception on adding a
    /// duplicate key, rather than overwriting the existing value.
    /// </summary>
    public class SafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        #region Constructors

        public SafeDictionary()
            : this(-1, null, null)
        {
        }

        public SafeDictionary(int capacity)
            : this(capacity, null, null)
        {
        }

        public SafeDictionary(IEqualityComparer<TKey> comparer)
            : this(-1, null, comparer)
        {
        }

        public SafeDictionary(IDictionary<TKey, TValue> dictionary)
            : this(-1, dictionary, null)
        {
        }

        public SafeDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
            : this(-1, dictionary, comparer)
        {
        }

        public SafeDictionary(int capacity, IEqualityComparer<TKey> comparer)
            : this(capacity, null, comparer)
        {
        }

        /// <summary>
        /// All public constructors funnel here. A non-null source dictionary wins over capacity. A
        /// negative capacity, the -1 the other overloads pass, selects the inner constructor
        /// without a size. A null comparer becomes EqualityComparer&lt;TKey&gt;.Default.
        /// </summary>
        private SafeDictionary(int capacity, IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
        {
            if (null == comparer) comparer = EqualityComparer<TKey>.Default;

            if (null != dictionary)
            {
                _dictionary = new NoThrowDictionary<TKey, TValue>(dictionary, comparer);
            }
            else
            {
                if (capacity >= 0)
                {
                    _dictionary = new NoThrowDictionary<TKey, TValue>(capacity, comparer);
                }
                else
                {
                    _dictionary = new NoThrowDictionary<TKey, TValue>(comparer);
                }
            }
        }
        #endregion
        #region Interface's methods
        public void Add(TKey key, TValue value)
        {
            lock (Sync)
            {
                _dictionary.Add(key, value);
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (Sync)
            {
                return _dictionary.ContainsKey(key);
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                lock (Sync)
                {
                    // The keys are copied into a new list under the lock and handed out behind a
                    // read-only wrapper, so the result stays the same when the dictionary is later
                    // changed.
                    return new List<TKey>(_dictionary.Keys).AsReadOnly();
                }
            }
        }

        public bool Remove(TKey key)
        {
            lock (Sync)
            {
                return _dictionary.Remove(key);
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (Sync)
            {
                return _dictionary.TryGetValue(key, out value);
            }
            
        }

        public ICollection<TValue> Values
        {
            get
            {
                lock (Sync)
                {
                    // A copied snapshot, like Keys, so later changes to the dictionary do not show
                    // through it.
                    return new List<TValue>(_dictionary.Values).AsReadOnly();
                }
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                lock (Sync)
                {
                    return _dictionary[key];
                }
            }
            set
            {
                lock (Sync)
                {
                    _dictionary[key] = value;
                }
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            lock (Sync)
            {
                ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Add(item);
            }
        }

        public void Clear()
        {
            lock (Sync)
            {
                _dictionary.Clear();
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (Sync)
            {
                return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item);
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (Sync)
            {
                ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).CopyTo(array, arrayIndex);
            }
        }

        public int Count
        {
            get 
            { 
                lock(Sync)
                { 
                    return _dictionary.Count;
                } 
            }
        }

        public bool IsReadOnly
        {
            get 
            { 
                lock(Sync)
                { 
                    return (_dictionary as IDictionary).IsReadOnly;
                } 
            }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (Sync)
            {
                return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Remove(item);
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            lock (Sync)
            {
                return ((IEnumerable<KeyValuePair<TKey, TValue>>)_dictionary).GetEnumerator();
            }
        }

        /// <summary>
        /// Reports true because the members above take the Sync lock around the inner dictionary.
        /// </summary>
        public bool IsSynchronized { get { return true; } }



        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (Sync)
            {
                return ((IDictionary)_dictionary).GetEnumerator();
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Adds an item under its own Key, so the caller does not pass the key separately. T must
        /// be both a TValue and an IKeyedCollectionItem&lt;TKey&gt;, which is what lets value.Key
        /// be read here.
        /// </summary>
        public void Add<T>(T value)
            where T : TValue, IKeyedCollectionItem<TKey>
        {
            lock (Sync)
            {
                _dictionary.Add(value.Key, value);
            }
        }

        public void AddRange(IDictionary<TKey, TValue> dictionary)
        {
            lock (Sync)
            {
                _dictionary.AddRange(dictionary);
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Locks on the inner dictionary's ICollection.SyncRoot rather than on a separate object.
        /// Every locked member above shares this one root.
        /// </summary>
        private object Sync { get { return (_dictionary as ICollection).SyncRoot; } }
        private NoThrowDictionary<TKey, TValue> _dictionary;
        #endregion
    }

    /// <summary>
    /// This is actually a 'KeyedCollection<T>' that is synchronized, which is to say thread-safe. 
    /// </summary>
    public class SafeKeyedCollection<TKey, TItem> : SynchronizedKeyedCollection<TKey, TItem>
        where TItem : class, IKeyedCollectionItem<TKey>
    {
        #region Constructors

        public SafeKeyedCollection()
            : this(new object(), EqualityComparer<TKey>.Default, 1)
        {
        }

        public SafeKeyedCollection(object syncRoot)
            : this(syncRoot, EqualityComparer<TKey>.Default, 1)
        {
        }

        public SafeKeyedCollection(int dictionaryCreationThreshold)
            : this(new object(), EqualityComparer<TKey>.Default, dictionaryCreationThreshold)
        {
        }

        public SafeKeyedCollection(IEqualityComparer<TKey> comparer)
            : this(new object(), comparer, 1)
        {
        }

        public SafeKeyedCollection(object syncRoot, IEqualityComparer<TKey> comparer)
            : this(syncRoot, comparer, 1)
        {
        }

        /// <summary>
        /// Overloads that give no threshold pass 1. The comparer is also kept in _comparer because
        /// GetItem needs it for the linear scan used before the base dictionary exists.
        /// </summary>
        public SafeKeyedCollection(object syncRoot, IEqualityComparer<TKey> comparer, int dictionaryCreationThreshold)
            : base(syncRoot, comparer, dictionaryCreationThreshold)
        {
            _comparer = comparer;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Hides the base index indexer only to type it as TItem; both get and set forward
        /// unchanged.
        /// </summary>
        public new TItem this[int index]
        {
            get { return base[index]; }
            set { base[index] = value; }
        }

        /// <summary>
        /// Unlike the base key indexer, a missing key yields null, since TItem is a class, rather
        /// than an exception. Dictionary is the base class's lookup table and is null until the
        /// collection has built it; in that case GetItem scans linearly.
        /// </summary>
        public new TItem this[TKey key]
        {
            get
            {
                int index;
                TItem item;

                item = default(TItem);

                if (null != Dictionary)
                {
                    Dictionary.TryGetValue(key, out item);
                }
                else
                {
                    item = GetItem(key, out index);
                }

                return item;
            }

            // Setting replaces the item currently stored under key, or appends value when the key
            // is absent. Assigning the very object already stored does nothing.
            set
            {
                lock (SyncRoot)
                if (null != Dictionary)
                {
                    TItem item;

                    item = default(TItem);

                    if (Dictionary.TryGetValue(key, out item))
                    {
                        if (object.ReferenceEquals(item, value) == false)
                        {
                            // An item implementing IKeyedCollectionIndexedItem supplies its own
                            // position, which saves the IndexOf search whenever that position lies
                            // within 0..Count-1.
                            IKeyedCollectionIndexedItem<TKey> indexedItem = item as IKeyedCollectionIndexedItem<TKey>;

                            if (indexedItem != null && IsIndexInRange(indexedItem.CollectionIndex))
                            {
                                SetItem(indexedItem.CollectionIndex, value);
                            }
                            else
                            {
                                SetItem(IndexOf(item), value);
                            }
                        }
                    }
                    else
                    {
                        Add(value);
                    }
                }
                else
                {
                    int index;

                    // Without a dictionary, GetItem returns both the match and its position, and
                    // SetItem reuses that position.
                    TItem item = GetItem(key, out index);

                    if (item != null)
                    {
                        if (object.ReferenceEquals(item, value) == false)
                        {
                            SetItem(index, value);
                        }
                    }
                    else
                    {
                        Add(value);
                    }
                }
            }
        }

        protected IEqualityComparer<TKey> Comparer
        {
            get { return this._comparer; }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Takes the same two paths as the key indexer: a dictionary lookup when the dictionary
        /// exists, otherwise a linear scan.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            if (null != Dictionary)
            {
                return Dictionary.ContainsKey(key);
            }
            else
            {
                int index;
                return null != GetItem(key, out index);
            }
        }

        protected override TKey GetKeyForItem(TItem item)
        {
            return item.Key;
        }

        public bool IsIndexInRange(int index)
        {
            return (index >= 0
                    && index < Count);
        }

        /// <summary>
        /// A linear search that compares key with each item's Key using the stored comparer. The
        /// loop steps index once past the match, so index is decremented before returning. With
        /// keys A, B, C and key B, index goes 0, 1, 2 and ends at 1. On a miss it ends at Count-1,
        /// or -1 when the collection is empty, so callers use index only when the result is
        /// non-null.
        /// </summary>
        private TItem GetItem(TKey key, out int index)
        {
            TItem item;

            item = default(TItem);

            index = 0;

            lock (SyncRoot)
            while (index < Count && null == item)
            {
                if (Comparer.Equals(key, this[index].Key))
                {
                    item = this[index];
                }
                ++index;
            }

            --index;
            return item;
        }
        #endregion

        #region Private
        private IEqualityComparer<TKey> _comparer;
        #endregion
    }
}
