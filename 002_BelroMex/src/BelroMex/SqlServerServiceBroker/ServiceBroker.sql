-- Service Broker procedures called by SBClient (uspQSend) and SBServer (uspQRead, uspQReply). SQL Server only.
-- Once per database: the broker on, and the client side every request is sent from.
ALTER DATABASE CURRENT SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE;
GO
CREATE QUEUE dbo.QClientQueue;
GO
CREATE SERVICE QClientService ON QUEUE dbo.QClientQueue;
GO
-- Once per queue name given to SBClient/SBServer (here RequestQueue): a queue and a service of that same name.
CREATE QUEUE dbo.RequestQueue;
GO
CREATE SERVICE RequestQueue ON QUEUE dbo.RequestQueue ([DEFAULT]);
GO

-- Sends @content to the service @queueName and waits up to a minute for its reply.
CREATE PROCEDURE dbo.uspQSend @queueName sysname, @content varchar(max), @answer varchar(max) OUTPUT
AS
BEGIN
  SET NOCOUNT ON;
  DECLARE @handle uniqueidentifier;
  BEGIN DIALOG CONVERSATION @handle
    FROM SERVICE QClientService TO SERVICE @queueName ON CONTRACT [DEFAULT] WITH ENCRYPTION = OFF;
  SEND ON CONVERSATION @handle (CAST(@content AS varbinary(max)));
  WAITFOR (RECEIVE TOP (1) @answer = CAST(message_body AS varchar(max))
    FROM dbo.QClientQueue WHERE conversation_handle = @handle), TIMEOUT 60000;
  END CONVERSATION @handle;
END
GO

-- Waits up to 5 seconds for a request on the queue @queueName; both outputs stay null when none came.
CREATE PROCEDURE dbo.uspQRead @queueName sysname, @content varchar(max) OUTPUT, @handle varchar(36) OUTPUT
AS
BEGIN
  SET NOCOUNT ON;
  DECLARE @h uniqueidentifier, @type sysname, @body varbinary(max);
  DECLARE @sql nvarchar(max) = N'WAITFOR (RECEIVE TOP (1) @h = conversation_handle, @type = message_type_name, @body = message_body FROM '
    + QUOTENAME(@queueName) + N'), TIMEOUT 5000;';
  EXEC sp_executesql @sql, N'@h uniqueidentifier OUTPUT, @type sysname OUTPUT, @body varbinary(max) OUTPUT',
    @h OUTPUT, @type OUTPUT, @body OUTPUT;
  SELECT @content = NULL, @handle = NULL;
  IF @h IS NULL
    RETURN;
  IF @type = N'DEFAULT'
    SELECT @content = CAST(@body AS varchar(max)), @handle = CAST(@h AS varchar(36));
  ELSE
    END CONVERSATION @h; -- the client's end of dialog or an error
END
GO

-- Sends the reply on the request's conversation and ends it.
CREATE PROCEDURE dbo.uspQReply @replyId varchar(36), @reply varchar(max)
AS
BEGIN
  SET NOCOUNT ON;
  DECLARE @h uniqueidentifier = CAST(@replyId AS uniqueidentifier);
  SEND ON CONVERSATION @h (CAST(@reply AS varbinary(max)));
  END CONVERSATION @h;
END
GO
