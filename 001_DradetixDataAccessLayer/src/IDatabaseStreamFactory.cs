/*
 * A factory with one method that returns a DatabaseStream.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IDatabaseStreamFactory
	{
		DatabaseStream CreateDatabaseStream ();
	}
}
