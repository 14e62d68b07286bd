namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for SqlServiceBrokerServer.
	/// </summary>
	public class SqlServiceBrokerServer
	{
		public SqlServiceBrokerServer (string queueName)
		{
			this.QueueName = queueName;
		}
		public string	QueueName {get; private set;}
	}
}
