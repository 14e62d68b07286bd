using System.Data;


namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// wraps around IDatabaseConnectionFactory to convert it to IDBConnectionFactory which
	/// is required for many usages/extentions of this library.
	/// </summary>
	public class DBConverter : IDBConnectionFactory
	{
		IDatabaseConnectionFactory mDbc;

		public DBConverter(
			IDatabaseConnectionFactory dbc)
		{
            mDbc = dbc;
		}

        public IDatabaseConnectionFactory ConnectionFactory { get { return mDbc; } }

		public IDbConnection CreateConnection()
		{
			return CreateConnection(false);
		}

		public IDbConnection CreateConnection(bool isTransactional)
		{
			return mDbc.CreateConnection(isTransactional).Connection;
		}

		public IDataAdapter CreateAdapter(
			IDbCommand command)
		{
			// cannot create These apparently from a generic idbconnection.
			// can shim that gap with extra logic somewhere else.
			return null;
		}
	}
}
