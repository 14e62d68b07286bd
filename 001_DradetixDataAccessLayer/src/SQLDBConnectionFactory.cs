/*
 * Builds SqlConnection objects from one stored connection string, and data adapters for SQL Server
 * commands.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Dradetix.DataAccessLayer
{
	public class SqlDBConnectionFactory : IDBConnectionFactory 
	{
        public bool AutoOpenConnection { get; set; } = false;

		private string mConnectionString;

		public SqlDBConnectionFactory(string connectionString)
		{
			mConnectionString = connectionString;
		}

		public string ConnectionString {get{return mConnectionString;}}

		public IDbConnection CreateConnection()
		{
			IDbConnection connection = new SqlConnection(mConnectionString);
			// When AutoOpenConnection is set the connection comes back open, and closing it is
			// left to the caller.
			if (AutoOpenConnection) connection.Open();
			return connection;
		}

		public IDataAdapter CreateAdapter(
			IDbCommand command)
		{
			while (command is IDbCommandShellUnderlier) command = ((IDbCommandShellUnderlier) command).GetUnderlyingCommand();
			// Wrapper commands are peeled off first, because the adapter needs the inner
			// SqlCommand; any other command type makes this cast throw.
			SqlDataAdapter adapter = new SqlDataAdapter ((SqlCommand) command);
			// It will auto update everything that hits it.
			SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
			// The builder is kept only by the adapter, which it hooks so that insert, update and
			// delete commands are generated.
			return adapter;
		}
	}
}
