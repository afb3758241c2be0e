namespace DALTALIX.Collections.Generic
{
    /// <summary>
    /// Interface description for a keyed item which also knows its index
    /// within the collection it belongs to.
    /// </summary>
    public interface IKeyedCollectionIndexedItem<TKey> : IKeyedCollectionItem<TKey>
    {
        #region Properties

        // NOTE: this requires a set accessible property, which normally we
        // wouldn't expose. But since KeyedIndexed items need to keep track of
        // their index within a KeyedIndexedCollection, we need to expose
        // writing too. The collection is the only thing that should write to
        // this property however.
        int CollectionIndex { get; set; }

        #endregion
    }
}
