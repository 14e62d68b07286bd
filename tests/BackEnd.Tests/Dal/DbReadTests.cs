using System;
using System.Data;
using System.Linq;
using DatabaseStreamCollections;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal.Db
{
    [TableMap("db_item", "db_item2")]
    public class DbTwoTableItem
    {
        [Key, FieldMap("id")] public int mId;
        [FieldMap("name")] public string mName;
    }

    public class DbItemList : DBCollectionBase<DbItem> { }

    public class DbSpecialItem : DbItem { }

    [Collection("Db")]
    public class DbReadTests
    {
        const string Uid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

        [Fact]
        public void DbDeserializeMapsEnumGuidAndNulls()
        {
            DbTables.Items($"(1, ' Ann ', 2, '{Uid}', null, null)", "(2, 'Bob', 1, null, 7, 'x')");
            DatabaseStream stream = MariaDb.Stream();

            DbItem[] items = stream.Deserialize<DbItem>("select * from db_item order by id");
            Assert.Equal(2, items.Length);
            Assert.Equal("Ann", items[0].mName);
            Assert.Equal(DbShade.Dark, items[0].mShade);
            Assert.Equal(new Guid(Uid), items[0].mUid);
            Assert.Equal(-1, items[0].mScore);
            Assert.Equal("", items[0].mNote);
            Assert.Equal(7, items[1].mScore);

            using IDbConnection connection = MariaDb.Factory.CreateConnection();
            connection.Open();
            using IDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = "select * from db_item where id = 2";
            Assert.Equal("Bob", ((DbItem)stream.Deserialize(typeof(DbItem), cmd).Single()).mName);
            using (IDataReader reader = cmd.ExecuteReader())
                Assert.Equal("Bob", ((DbItem)stream.Deserialize(typeof(DbItem), reader).Single()).mName);
            using (IDataReader reader = cmd.ExecuteReader())
            {
                reader.Read();
                Assert.Equal(DbShade.Light, ((DbItem)stream.Deserialize(typeof(DbItem), (IDataRecord)reader)).mShade);
            }
        }

        [Fact]
        public void DbDeserializeRefusesMoreThanMaxSize()
        {
            DbTables.Items("(1, 'a', 1, null, 1, null)", "(2, 'b', 1, null, 2, null)");
            DatabaseStream stream = MariaDb.Stream();
            stream.MaxSize = 6;
            Assert.Single(stream.Deserialize<DbItem>("select * from db_item where id = 1"));
            Exception e = Assert.Throws<Exception>(() => stream.Deserialize<DbItem>("select * from db_item"));
            Assert.Equal(DatabaseStream.StrDataOverflow, e.Message);
            Assert.Throws<Exception>(() => stream.DeserializeCollection<DbItemList>("select * from db_item"));
        }

        [Fact]
        public void DbMissingColumnTakesNullValueWhenNamesAreChecked()
        {
            DbTables.Items("(1, 'a', 1, null, 5, 'n')");
            DatabaseStream stream = MariaDb.Stream();
            stream.CheckFieldNamesBeforeUse = true;
            stream.CheckFieldNamesBeforeUseCaseInsensitve = true;

            DbItem item = stream.Deserialize<DbItem>("select ID, NAME from db_item").Single();
            Assert.Equal(1, item.mId);
            Assert.Equal("a", item.mName);
            Assert.Equal(-1, item.mScore);
            Assert.Equal("", item.mNote);

            // the next query's columns are checked afresh, not those of the first query
            item = stream.Deserialize<DbItem>("select id, score, note from db_item").Single();
            Assert.Equal((5, "n"), (item.mScore, item.mNote));
        }

        [Fact]
        public void DbDeserializeTypeLoadsEveryMappedTable()
        {
            MariaDb.Run("drop table if exists db_item2", "create table db_item2 (id int primary key, name varchar(50))",
                "insert into db_item2 values (3, 'c')");
            DbTables.Items("(1, 'a', 1, null, 5, null)");

            DbTwoTableItem[] all = (DbTwoTableItem[])MariaDb.Stream().Deserialize(typeof(DbTwoTableItem));
            Assert.Equal(new[] { "a", "c" }, all.Select(i => i.mName).OrderBy(n => n));
        }

        [Fact]
        public void DbDeserializeCollectionFillsCollectionObjects()
        {
            DbTables.Items("(1, 'a', 1, null, 5, null)", "(2, 'b', 2, null, 5, null)", "(3, 'c', 2, null, 5, null)");
            DatabaseStream stream = MariaDb.Stream();
            const string sql = "select * from db_item order by id";

            Assert.Equal(3, stream.DeserializeCollection<DbItemList>(sql).Count);

            var made = new DatabaseStreamCollection<DbItem> { ConstructItem = a => a.Result = new DbSpecialItem() };
            stream.RegisterFactory(typeof(DatabaseStreamCollection<DbItem>), (s, e) => e.Result = made);
            Assert.Same(made, stream.DeserializeCollection<DatabaseStreamCollection<DbItem>>(sql));
            Assert.Equal(new[] { "a", "b", "c" }, made.Select(i => i.mName));
            Assert.All(made, i => Assert.IsType<DbSpecialItem>(i));

            stream.RegisterFactory(typeof(DatabaseStreamGroup<DatabaseStreamCollection<DbItem>, DbItem, DbShade>),
                (s, e) => e.Result = new DatabaseStreamGroup<DatabaseStreamCollection<DbItem>, DbItem, DbShade>(i => i.mShade));
            var groups = stream.DeserializeCollection<DatabaseStreamGroup<DatabaseStreamCollection<DbItem>, DbItem, DbShade>>(sql);
            Assert.Equal(3, groups.Count);
            Assert.Equal(new[] { "b", "c" }, groups.GetGroup(DbShade.Dark).Select(i => i.mName));

            stream.RegisterFactory(typeof(DbItem), (s, e) => e.Result = new DbSpecialItem());
            Assert.IsType<DbSpecialItem>(stream.Deserialize<DbItem>(sql)[2]);
        }

        [Fact]
        public void DbDeserializeFromMultiReturnSetReadsEachResult()
        {
            DbTables.Items("(1, 'a', 1, null, 5, null)", "(2, 'b', 2, null, 5, null)");
            DbTables.Animals();
            MariaDb.Run("insert into db_animal (name) values ('Rex')");
            DatabaseStream stream = MariaDb.Stream();
            const string sql = "select * from db_item order by id; select * from db_animal";

            object[] sets = stream.DeserializeFromMultiReturnSet(sql, typeof(DbItem), typeof(DbAnimal));
            Assert.Equal(2, ((DbItem[])sets[0]).Length);
            Assert.Equal("Rex", ((DbAnimal[])sets[1])[0].mName);

            IDatabaseStreamResultWrapper wrapped = stream.DeserializeFromMultiReturnSetEx(sql, typeof(DbItemList), typeof(DbAnimal));
            Assert.Equal(2, ((DbItemList)wrapped.GetCollection(0)).Count);
            Assert.Equal("Rex", ((DbAnimal)wrapped[1][0]).mName);

            sets = stream.DeserializeFromMultiReturnSetWithPerformance("db_multi", sql, typeof(DbItem), typeof(DbAnimal));
            Assert.Single((DbAnimal[])sets[1]);
            Assert.Equal(3, PrefMon.Default["db_multi"].Count);
        }

        [Fact]
        public void DbFillWritesIntoGivenObjects()
        {
            DbTables.Items("(1, 'a', 1, null, 5, null)", "(2, 'b', 2, null, 6, null)");
            DatabaseStream stream = MariaDb.Stream();
            DbItem first = new DbItem(), second = new DbItem();

            stream.Fill("select * from db_item order by id", first, second);
            Assert.Equal(("a", "b"), (first.mName, second.mName));

            using (IDbConnection connection = MariaDb.Factory.CreateConnection())
            {
                connection.Open();
                using IDbCommand cmd = connection.CreateCommand();
                cmd.CommandText = "select * from db_item order by id desc";
                using IDataReader reader = cmd.ExecuteReader();
                stream.Fill(reader, first);
                Assert.Equal(2, first.mId);
            }

            DataTable table = new DataTable();
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("name", typeof(string));
            table.Rows.Add(7, "seven");
            table.Rows.Add(8, "eight");
            DataRowRecordWrapper rows = new DataRowRecordWrapper(table.Rows);
            stream.ClearFieldMapIndex();
            Assert.True(rows.Read());
            stream.Fill(first, rows);
            Assert.True(rows.Read());
            stream.Fill(second, rows);
            Assert.False(rows.Read());
            Assert.Equal((7, "seven", 8, "eight"), (first.mId, first.mName, second.mId, second.mName));
            Assert.Equal(-1, second.mScore);
        }

        [Fact]
        public void DbExecuteScalarAndNonQuerySubstituteArguments()
        {
            DbTables.Items("(1, 'a', 1, null, 5, null)", "(2, 'b', 2, null, 6, null)");
            DatabaseStream stream = MariaDb.Stream();

            Assert.Equal(2, stream.ExecuteNonQuery("update {0} set score = {1}", "db_item", 9));
            Assert.Equal(18m, Convert.ToDecimal(stream.ExecuteScalar("select sum(score) from {0} where shade in ({1}, {2})", "db_item", 1, 2)));
        }
    }
}
