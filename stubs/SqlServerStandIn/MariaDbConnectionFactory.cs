// Stand-in for SQL Server: an IDBConnectionFactory of the DAL over MariaDB (MySqlConnector).
// Connections come back closed; once opened they run with sql_mode MSSQL so that [name] quoting works.
// The few T-SQL forms the DAL's SQL uses that MariaDB lacks are rewritten here, as a server would accept them.
// Procedure calls ("exec name @p = value", or a bare "name value, ...") run as "call name(...)" in the procedure's parameter order.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Dradetix.DataAccessLayer;
using MySqlConnector;

namespace SqlServerStandIn
{
    public class MariaDbConnectionFactory : IDBConnectionFactory
    {
        /// <summary>The setting that points the stand-in at a MariaDB database.</summary>
        public const string ConnectionSetting = "BACKEND_MARIADB_CONNECTION";
        public const string DefaultConnectionString = "Server=localhost;Database=backend_test;User ID=backend;Password=backend";

        public MariaDbConnectionFactory() : this(Environment.GetEnvironmentVariable(ConnectionSetting) ?? DefaultConnectionString) { }

        public MariaDbConnectionFactory(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public IDbConnection CreateConnection()
        {
            return new StandInConnection(new MySqlConnection(ConnectionString));
        }

        public IDataAdapter CreateAdapter(IDbCommand command)
        {
            while (command is IDbCommandShellUnderlier shell)
                command = shell.GetUnderlyingCommand();
            MySqlCommand cmd = command is StandInCommand standIn ? standIn.Prepared() : (MySqlCommand)command;
            MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
            new MySqlCommandBuilder(adapter);
            return adapter;
        }

        /// <summary>Rewrites the T-SQL forms MariaDB lacks; everything else passes as it is.</summary>
        public static string Rewrite(string sql)
        {
            if (sql == null) return null;
            sql = Regex.Replace(sql, @"set\s+ansi_warnings\s+off\s*;\s*", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<!;)\s+select\s+@@identity", "; select @@identity", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^(\s*delete\s+)(?!from\b)", "$1from ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"if\s+object_id\s*\(\s*'([^']+)'\s*\)\s+is\s+not\s+null\s+drop\s+table\s+\1\s*;", "drop table if exists $1;", RegexOptions.IgnoreCase);
            return sql;
        }

        static readonly Regex ProcCall = new Regex(@"^\s*(?:exec(?:ute)?\s+)?(?!(?:select|insert|update|delete|set|call|create|drop|alter|with|begin|show|use|if|truncate|replace|declare)\b)([\w.]+)(?:\s+(.*?))?\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex ProcArgument = new Regex(@"\G\s*(?:@(\w+)\s*=\s*)?('(?:[^']|'')*'|[^,']+?)\s*(?:,|$)", RegexOptions.Singleline);

        /// <summary>
        /// T-SQL calls a procedure as "exec name @p = value, ..." or, first in a batch, "name value, ...";
        /// MariaDB takes "call name(value, ...)" in the procedure's own parameter order, read from information_schema.
        /// Text that does not name a procedure of the connection's database passes as it is.
        /// </summary>
        public static string RewriteProcCall(string sql, MySqlConnection connection, MySqlTransaction transaction)
        {
            Match call = sql == null ? Match.Empty : ProcCall.Match(sql);
            if (!call.Success || connection == null || connection.State != ConnectionState.Open)
                return sql;
            string[] name = call.Groups[1].Value.Split('.');
            List<string> parameters = new List<string>();
            using (MySqlCommand cmd = new MySqlCommand("select p.parameter_name from information_schema.routines r left join information_schema.parameters p " +
                "on p.specific_schema = r.routine_schema and p.specific_name = r.routine_name and p.ordinal_position > 0 " +
                "where r.routine_type = 'PROCEDURE' and r.routine_schema = coalesce(@schema, database()) and r.routine_name = @name order by p.ordinal_position", connection, transaction))
            {
                cmd.Parameters.AddWithValue("@schema", name.Length > 1 ? name[0] : null);
                cmd.Parameters.AddWithValue("@name", name[name.Length - 1]);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    bool found = false;
                    while (reader.Read())
                    {
                        found = true;
                        if (!reader.IsDBNull(0))
                            parameters.Add(reader.GetString(0));
                    }
                    if (!found)
                        return sql;
                }
            }
            List<string> positional = new List<string>();
            Dictionary<string, string> named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match argument in ProcArgument.Matches(call.Groups[2].Value))
            {
                if (argument.Groups[1].Success)
                    named[argument.Groups[1].Value] = argument.Groups[2].Value;
                else
                    positional.Add(argument.Groups[2].Value);
            }
            foreach (string parameter in parameters)
                if (named.TryGetValue(parameter, out string value))
                    positional.Add(value);
            return "call " + call.Groups[1].Value + "(" + string.Join(", ", positional) + ")";
        }
    }

    class StandInConnection : IDbConnection
    {
        internal readonly MySqlConnection Inner;
        public StandInConnection(MySqlConnection inner) { Inner = inner; }

        public string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public int ConnectionTimeout => Inner.ConnectionTimeout;
        public string Database => Inner.Database;
        public ConnectionState State => Inner.State;
        public IDbTransaction BeginTransaction() => new StandInTransaction(this, Inner.BeginTransaction());
        public IDbTransaction BeginTransaction(IsolationLevel il) => new StandInTransaction(this, Inner.BeginTransaction(il));
        public void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public void Close() => Inner.Close();
        public IDbCommand CreateCommand() => new StandInCommand(this, Inner.CreateCommand());
        public void Dispose() => Inner.Dispose();

        public void Open()
        {
            Inner.Open();
            using (MySqlCommand cmd = Inner.CreateCommand())
            {
                cmd.CommandText = "set session sql_mode = concat(@@sql_mode, ',MSSQL')";
                cmd.ExecuteNonQuery();
            }
        }
    }

    class StandInTransaction : IDbTransaction
    {
        internal readonly MySqlTransaction Inner;
        private readonly StandInConnection mConnection;
        public StandInTransaction(StandInConnection connection, MySqlTransaction inner) { mConnection = connection; Inner = inner; }

        public IDbConnection Connection => Inner.Connection == null ? null : mConnection;
        public IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public void Commit() => Inner.Commit();
        public void Rollback() => Inner.Rollback();
        public void Dispose() => Inner.Dispose();
    }

    class StandInCommand : IDbCommand
    {
        private readonly MySqlCommand mInner;
        private StandInConnection mConnection;
        private StandInTransaction mTransaction;
        public StandInCommand(StandInConnection connection, MySqlCommand inner) { mConnection = connection; mInner = inner; }

        internal MySqlCommand Prepared()
        {
            mInner.CommandText = MariaDbConnectionFactory.RewriteProcCall(MariaDbConnectionFactory.Rewrite(mInner.CommandText), mInner.Connection, mInner.Transaction);
            return mInner;
        }

        public string CommandText { get => mInner.CommandText; set => mInner.CommandText = value; }
        public int CommandTimeout { get => mInner.CommandTimeout; set => mInner.CommandTimeout = value; }
        public CommandType CommandType { get => mInner.CommandType; set => mInner.CommandType = value; }
        public IDbConnection Connection
        {
            get => mConnection;
            set { mConnection = (StandInConnection)value; mInner.Connection = mConnection?.Inner; }
        }
        public IDataParameterCollection Parameters => mInner.Parameters;
        public IDbTransaction Transaction
        {
            get => mTransaction;
            set { mTransaction = (StandInTransaction)value; mInner.Transaction = mTransaction?.Inner; }
        }
        public UpdateRowSource UpdatedRowSource { get => mInner.UpdatedRowSource; set => mInner.UpdatedRowSource = value; }
        public void Cancel() => mInner.Cancel();
        public IDbDataParameter CreateParameter() => mInner.CreateParameter();
        public void Dispose() => mInner.Dispose();
        public int ExecuteNonQuery() => Prepared().ExecuteNonQuery();
        public IDataReader ExecuteReader() => Prepared().ExecuteReader();
        public IDataReader ExecuteReader(CommandBehavior behavior) => Prepared().ExecuteReader(behavior);
        public object ExecuteScalar() => Prepared().ExecuteScalar();
        public void Prepare() => Prepared().Prepare();
    }
}
