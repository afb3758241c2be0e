/*
 * Gives each collection item a read-only key, which must be unique among the items of its
 * collection.
 */
namespace DALTALIX.Collections.Generic
{
    /// <summary>
    /// A very simple interface for identifying an item in a keyed collection.
    /// A keyed collection is a collection whose items each have a unique key
    /// and a value.
    /// </summary>
    public interface IKeyedCollectionItem<TKey>
    {
        #region Properties

        TKey Key { get; }

        #endregion
    }
}
