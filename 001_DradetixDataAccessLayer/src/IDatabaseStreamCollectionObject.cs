/*
 * Lets a collection create item instances and receive deserialized items.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IDatabaseStreamCollectionObject
	{
		void CreateCollectionItemInstance (TypeFactoryEventArgs args);
		void AddDeserializedCollectionItem(object item);
	}
}
