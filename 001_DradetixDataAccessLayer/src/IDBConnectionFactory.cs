using System.Data;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IDBConnectionFactory.
	/// </summary>
	public interface IDBConnectionFactory
	{
		IDbConnection CreateConnection();
		IDataAdapter CreateAdapter(IDbCommand command);
	}

}
