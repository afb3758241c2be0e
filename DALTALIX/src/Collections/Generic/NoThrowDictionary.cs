/*
 * A Dictionary that does not throw for the usual slips: reading a missing key gives the default
 * value, adding a key that is already there replaces its value, and removing a missing key does
 * nothing. AddRange copies every entry of another dictionary in the same way.
 */
namespace DALTALIX.Collections.Generic
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [Serializable]
    public class NoThrowDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        #region Constructors
        public NoThrowDictionary()
        {
        }

        public NoThrowDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }

        public NoThrowDictionary(int capacity)
            : base(capacity)
        {
        }

        public NoThrowDictionary(int capacity, IEqualityComparer<TKey> comparer)
            : base(capacity, comparer)
        {
        }

        public NoThrowDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        public NoThrowDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
            : base(dictionary, comparer)
        {
        }

        protected NoThrowDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion

        /// <summary>
        /// A missing (or null) key reads as the default value; setting always stores.
        /// </summary>
        public new TValue this[TKey key]
        {
            get
            {
                TValue value;
                if ((object)key == null || !TryGetValue(key, out value))
                {
                    return default(TValue);
                }
                return value;
            }
            set
            {
                base[key] = value;
            }
        }

        /// <summary>
        /// Adds the entry, or replaces the value of a key that is already there.
        /// </summary>
        public new void Add(TKey key, TValue value)
        {
            base[key] = value;
        }

        /// <summary>
        /// False when the key was not there (or is null).
        /// </summary>
        public new bool Remove(TKey key)
        {
            if ((object)key == null)
            {
                return false;
            }
            return base.Remove(key);
        }

        public new bool ContainsKey(TKey key)
        {
            if ((object)key == null)
            {
                return false;
            }
            return base.ContainsKey(key);
        }

        public void AddRange(IDictionary<TKey, TValue> dictionary)
        {
            if (dictionary == null)
            {
                return;
            }
            foreach (KeyValuePair<TKey, TValue> item in dictionary)
            {
                base[item.Key] = item.Value;
            }
        }
    }
}
