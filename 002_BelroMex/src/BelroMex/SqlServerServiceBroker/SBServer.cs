/*
 * Listens on a Service Broker queue on a background thread that the constructor starts. The thread
 * keeps running uspQRead on one open connection. Each row with a non-empty handle goes to
 * RequestEvent, and the handler's Reply is then sent through uspQReply on a separate connection.
 * Read errors are logged and passed to ErrorEvent, and the loop reconnects after a one-second
 * pause. Stop only sets a flag, which is checked between reads. A request read before RequestEvent
 * is assigned is answered with the default empty reply.
 */
using BelroMex.General;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace BelroMex.SqlServerServiceBroker
{
  public class SBServer : SBBase
  {
    private ProcessEngineQueue<SBServerRequestEvent> mRequestProcessor = null;
    private Thread mRequestHandler = null;
    /// <summary>
    /// Set by Stop on the caller's thread and read by the handler thread between reads.
    /// </summary>
    bool mIsStopped = false;

    /// <summary>
    /// Runs on the handler thread for each request; set Reply on the argument to choose the answer
    /// sent back.
    /// </summary>
    public Action<SBServerRequestEvent> RequestEvent { get; set; } = null;

    public SBServer(string queueName, string connectionstring)
      : base(queueName, connectionstring)
    {
      mRequestHandler = new Thread(
        this.RequestHandler);
      mRequestHandler.IsBackground = true;
      mRequestHandler.Name = "SSSB Wait On Request: " + queueName;
      mRequestHandler.Start();
    }

    public void Stop()
    {
      mIsStopped = true;
    }

    /// <summary>
    /// Receives exceptions from reading, from the handler and from sending replies, all on the
    /// handler thread.
    /// </summary>
    public Action<Exception> ErrorEvent { get; set; }

    private void RequestHandler()
    {
      while (!mIsStopped)
      {
        try
        {
          // Returns normally only when the connection closes or Stop is called. Any exception
          // leads to a fresh connection on the next pass.
          RequestHandlerInternal();
        }
        catch (ThreadAbortException)
        {
          return;
        }
        catch (Exception e)
        {
          Console.WriteLine(e);
          ErrorEvent?.Invoke(e);
          Thread.Sleep(1000); // a server that is down or a failing procedure would be called again at once, in a tight spin
        }
      }
    }

    private void RequestHandlerInternal()
    {
      using (var conn = CreateConnection())
        using (var command = this.CreateCommand(conn))
        {
          // isnull turns a missing message into empty strings, so GetString never meets DBNull. An
          // empty handle means no message was returned.
          command.CommandText =
          "declare @content varchar(max), @handle varchar(36); " +
          "exec uspQRead @queueName, @content out, @handle out; " +
          "select content=isnull(@content, ''), handle=isnull(@handle, '')";
          command.Parameters.AddWithValue("@queueName", (object)this.QueueName ?? DBNull.Value);

          // The one command and connection are reused for every read for as long as the listener
          // runs.
          while (conn.State == ConnectionState.Open && mIsStopped == false)
          {
            using (SqlDataReader reader = command.ExecuteReader())
            {
              while (reader.Read())
              {
                var arg = new SBServerRequestEvent(reader.GetString(0), reader.GetString(1));
                if (string.IsNullOrEmpty(arg.ReplyID))
                  break; // just use to keep connection
                // Runs synchronously, so the next read waits until this reply has been sent.
                this.OnNewRequest(arg);
              }
            }
          }
        }
    }


    /// <summary>
    /// Catches its own errors, so a failing handler or reply goes to ErrorEvent without ending the
    /// read loop. If the handler throws, no reply is sent.
    /// </summary>
    protected virtual void OnNewRequest(SBServerRequestEvent arg)
    {
      try
      {
        RequestEvent?.Invoke(arg);
        using (SqlConnection conn = CreateConnection())
          using (var command = this.CreateCommand(conn))
          {
            command.CommandText =
              "exec uspQReply @replyId, @reply";
            command.Parameters.AddWithValue("@replyId", (object)arg.ReplyID ?? DBNull.Value);
            // Reply starts as an empty string, so a handler that sets nothing sends ''; a null
            // Reply is sent as NULL.
            command.Parameters.AddWithValue("@reply", (object)arg.Reply ?? DBNull.Value);
            command.ExecuteNonQuery();
          }
      }
      catch (Exception ex)
      {
        ErrorEvent?.Invoke(ex);
      }
    }
  }

  /// <summary>
  /// One queued request with its reply handle. Request and ReplyID are fixed at creation; the
  /// handler fills Reply.
  /// </summary>
  public class SBServerRequestEvent
  {
    public string Request { get; private set; }
    public string ReplyID { get; private set; }
    public string Reply { get; set; } = "";
    public bool IsError { get; set; } = false;
    public SBServerRequestEvent(string request, string replyId)
    {
      Request = request;
      ReplyID = replyId;
    }
  }
}
