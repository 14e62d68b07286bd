/*
 * Opens SQL Server sessions for a stored connection string. CreateConnection opens a SqlConnection
 * and optionally begins a transaction. It then makes the first command and an adapter that selects
 * through that command; the transaction has to exist before NewCommand runs so that the command
 * joins it. Each later NewCommand disposes the old command, creates a new one with a five-minute
 * timeout and the same transaction, and points the adapter at it. Dispose releases the adapter,
 * command, transaction and connection in that order and nulls each, so a second call does nothing.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Dradetix.DataAccessLayer
{
	[Serializable]
	public class SqlServerDbConnectionFactory : IDatabaseConnectionFactory
	{
		string mConnectionString;
		public SqlServerDbConnectionFactory(string connectionString)
		{
			mConnectionString = connectionString;
		}

		#region IDatabaseConnectionFactory Members

		public IDatabaseConnection CreateConnection(bool createTransaction)
		{
			DatabaseConnection con = new DatabaseConnection();
			con.mConnection = new SqlConnection(mConnectionString);
			
			con.mConnection.Open();

			if (createTransaction)
				con.mTransaction = con.mConnection.BeginTransaction();

			con.NewCommand ();

			con.mAdapter = new SqlDataAdapter(con.Command as SqlCommand);

			return con;
		}

		private class DatabaseConnection : IDatabaseConnection
		{
			public SqlConnection	mConnection;
			public SqlTransaction	mTransaction;
			public SqlCommand		mCommand;
			public SqlDataAdapter	mAdapter;

			#region IDatabaseConnection Members

			public IDbConnection Connection 
			{
				get { return mConnection; }
			}

			public IDbTransaction Transaction
			{
				get { return mTransaction; }
			}

			public IDbCommand Command
			{
				get { return mCommand; }
			}

			public void NewCommand ()
			{
				if (mCommand != null)
					mCommand.Dispose ();

				mCommand = mConnection.CreateCommand ();
				// Five minutes is 300 seconds.
				mCommand.CommandTimeout = (int)TimeSpan.FromMinutes (5).TotalSeconds;

				mCommand.Transaction = mTransaction;

				// Inside CreateConnection the adapter does not exist yet on this first call, so it
				// is built from the command afterwards instead.
				if (mAdapter != null)
					mAdapter.SelectCommand = mCommand;
			}	
	
			public IDataAdapter Adapter 
			{
				get { return mAdapter; }
			}

			public IDataParameter AddParameter(string name, int type, object value)
			{
				// The int is cast straight to SqlDbType, so callers pass that enum's numeric
				// value.
				SqlParameter param = new SqlParameter(name, (SqlDbType)type);
				param.Value = value;

				return mCommand.Parameters.Add(param);
			}
	
			public IDataParameter GetParameter(string name)
			{
				// SqlParameterCollection throws IndexOutOfRangeException when no parameter has
				// this name.
				return mCommand.Parameters[name];
			}
			#endregion

			#region IDisposable Members

			public void Dispose()
			{
				if (mAdapter != null)
				{
					mAdapter.Dispose ();
					mAdapter = null;
				}

				if (mCommand != null)
				{
					mCommand.Dispose ();
					mCommand = null;
				}

				if (mTransaction != null)
				{
					// Disposing a SqlTransaction that was never committed rolls it back.
					mTransaction.Dispose ();
					mTransaction = null;
				}

				if (mConnection != null)
				{
					mConnection.Dispose ();
					mConnection = null;
				}
			}

			#endregion
	
		}

		#endregion
	}

}
