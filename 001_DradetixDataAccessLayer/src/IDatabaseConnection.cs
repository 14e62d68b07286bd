/*
 * A database session bundling connection, transaction, current command and adapter, with helpers
 * that add and find parameters on the current command.
 */
using System;
using System.Data;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IDatabaseConnnection.
	/// </summary>
	public interface IDatabaseConnection : IDisposable
	{
		IDbConnection   Connection {get;}
		IDbTransaction  Transaction {get;}
		IDbCommand		Command {get;}
		void NewCommand ();
		IDataAdapter    Adapter {get;}
		IDataParameter	AddParameter(string name, int typeId, object value);
		IDataParameter	GetParameter(string name);
	}
}
