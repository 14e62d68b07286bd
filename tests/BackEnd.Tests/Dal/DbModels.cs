using System;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal.Db
{
    // The DAL's statics (PostInsertCommands, CommandShellFactory, profiling) are shared: the Db tests run one at a time.
    [CollectionDefinition("Db")] public class DbCollection { }

    public enum DbShade { Light = 1, Dark = 2 }

    [TableMap("db_item")]
    public class DbItem
    {
        [Key, FieldMap("id")] public int mId;
        [FieldMap("name")] public string mName;
        [FieldMap("shade")] public DbShade mShade;
        [FieldMap("uid")] public Guid mUid;
        [FieldMap("score", -1)] public int mScore;
        [FieldMap("note", "")] public string mNote;
    }

    [TableMap("db_animal")]
    public class DbAnimal
    {
        [Key(true), FieldMap("id", ReadOnly = true)] public int mId;
        [FieldMap("name")] public string mName;
    }

    [TableMap("db_dog")]
    public class DbDog : DbAnimal
    {
        [Key(true), FieldMap("id", ReadOnly = true)] public int mDogId;
        [FieldMap("bark")] public string mBark;
    }

    static class DbTables
    {
        public const string Item = "create table db_item (id int primary key, name varchar(50), shade int, uid char(36), score int null, note varchar(50) null)";

        public static void Items(params string[] rows)
        {
            MariaDb.Run("drop table if exists db_item", Item);
            foreach (string row in rows)
                MariaDb.Run("insert into db_item values " + row);
        }

        public static void Animals()
        {
            MariaDb.Run("drop table if exists db_animal", "drop table if exists db_dog",
                "create table db_animal (id int auto_increment primary key, name varchar(50))",
                "create table db_dog (id int auto_increment primary key, bark varchar(50))");
        }

        public static object Scalar(string sql) => MariaDb.Stream().ExecuteScalar(sql);
    }
}
