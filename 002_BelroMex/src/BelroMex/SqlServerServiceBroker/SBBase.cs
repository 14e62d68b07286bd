/*
 * Base for the Service Broker client and server. It holds the queue name and connection string,
 * and creates opened connections and commands that carry the shared Timeout.
 */
using System.Data.SqlClient;

namespace BelroMex.SqlServerServiceBroker
{
  public class SBBase
  {
    public SBBase(string queueName, string connectionString)
    {
      QueueName = queueName;
      ConnectionString = connectionString;
    }

    public string QueueName { get; private set; }
    protected string ConnectionString { get; set; }
    /// <summary>
    /// Used as SqlCommand.CommandTimeout, which counts seconds.
    /// </summary>
    public int Timeout { get; set; } = 62000;
    protected SqlConnection CreateConnection()
    {
      var conn = new SqlConnection(ConnectionString);
      // Callers receive an open connection and own its disposal.
      conn.Open();
      return conn;
    }

    protected SqlCommand CreateCommand(SqlConnection connection)
    {
      var result = connection.CreateCommand();
      result.CommandTimeout = Timeout;
      return result;
    }

  }
}
