/*
 * Sends one message to the named queue through the uspQSend stored procedure. It returns the
 * answer the procedure gives back in its output parameter, or null when that answer is NULL.
 */
using BelroMex.General;
using System;
using System.Data.SqlClient;

namespace BelroMex.SqlServerServiceBroker
{
  public class SBClient : SBBase
  {
    public SBClient(string queueName, string connectionstring)
      : base(queueName, connectionstring)
    {

    }

    public string Send(string content)
    {
      string answer = null;

      using (var conn = this.CreateConnection())
        using (var command = this.CreateCommand(conn))
        {
          // The output value is selected as a one-row result so that it can be read with a data
          // reader.
          command.CommandText =
            "declare @answer varchar(max); " +
            "exec uspQSend @queueName, @content, @answer out; " +
            "select answer=@answer";
          // A null value goes in as DBNull, since AddWithValue with a plain null leaves the
          // parameter treated as not supplied.
          command.Parameters.AddWithValue("@queueName", (object)this.QueueName ?? DBNull.Value);
          command.Parameters.AddWithValue("@content", (object)content ?? DBNull.Value);

          using (SqlDataReader reader = command.ExecuteReader())
            while (reader.Read())
              answer = reader.IsDBNull(0) ? null : reader.GetString(0);
        }

      return answer;
    }
  }
}
