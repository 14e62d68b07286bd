/*
 * A generic collection that a deserializer can fill. It creates items with new T() and appends
 * each deserialized object after casting it to T.
 */
using System.Collections.ObjectModel;

namespace Dradetix.DataAccessLayer
{
    public class DBCollectionBase<T> : Collection<T>, IDatabaseStreamCollectionObject where T : new()
    {

        #region IDatabaseStreamCollectionObject Members with default implementation

        public virtual void AddDeserializedCollectionItem(object item)
        {
            // Throws InvalidCastException if item is not a T.
            Add((T)item);
        }

        public virtual void CreateCollectionItemInstance(TypeFactoryEventArgs args)
        {
            // Relies on the new() constraint: T must have a public parameterless constructor.
            args.Result = new T();
        }

        #endregion
    }

}
