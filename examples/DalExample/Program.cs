// The DAL's example: a mapped class inserted, read back, updated and deleted through DatabaseStream,
// on the MariaDB stand-in for SQL Server (connection from BACKEND_MARIADB_CONNECTION; run scripts/setup.sh first).
using System;
using Dradetix.DataAccessLayer;
using SqlServerStandIn;

namespace DalExample
{
    [TableMap("example_contact")]
    public class Contact
    {
        [Key(true), FieldMap("id", ReadOnly = true)] public int mId;
        [FieldMap("name")] public string mName;
        [FieldMap("email", "")] public string mEmail;

        public override string ToString() => $"#{mId} {mName} <{mEmail}>";
    }

    public static class Program
    {
        public static void Main()
        {
            DatabaseStream stream = new DatabaseStream(new MariaDbConnectionFactory());
            stream.ExecuteNonQuery("drop table if exists example_contact; " +
                "create table example_contact (id int auto_increment primary key, name varchar(50), email varchar(80) null)");

            Contact ann = new Contact { mName = "Ann", mEmail = "ann@example.org" };
            stream.InsertWithBaseClass(ann, new Contact { mName = "Bob" });
            Console.WriteLine("inserted:  " + string.Join(", ", (object[])stream.Deserialize<Contact>("select * from example_contact order by id")));

            ann.mEmail = "ann@example.net";
            stream.UpdateByKey(ann);
            Console.WriteLine("updated:   " + stream.Deserialize<Contact>("select * from example_contact where id = " + ann.mId)[0]);

            stream.DeleteByKeyWithBaseClass(ann);
            Console.WriteLine("remaining: " + string.Join(", ", stream.Deserialize(typeof(Contact))));
        }
    }
}
