/*
 * Enumerates the three write operations with fixed values 0 to 2.
 */
namespace Dradetix.DataAccessLayer
{
	public enum DataStoreOperationType
	{
		Insert = 0,
		Update = 1,
		Delete = 2
	}
}
