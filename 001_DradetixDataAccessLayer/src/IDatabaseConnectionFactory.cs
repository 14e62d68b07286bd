/*
 * Opens a database session, optionally with a transaction.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IDatabaseConnectionFactory
	{
		IDatabaseConnection CreateConnection(bool createTransaction);
	}
}
