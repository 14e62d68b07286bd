using System;
using Dradetix.DataAccessLayer;
using SqlServerStandIn;

namespace BackEnd.Tests.Dal
{
    /// <summary>Runs setup SQL on the MariaDB stand-in and hands out DatabaseStreams over it.</summary>
    static class MariaDb
    {
        public static readonly MariaDbConnectionFactory Factory = new MariaDbConnectionFactory();

        public static DatabaseStream Stream() => new DatabaseStream(Factory);

        public static void Run(params string[] sql)
        {
            using var connection = Factory.CreateConnection();
            connection.Open();
            foreach (string s in sql)
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = s;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
