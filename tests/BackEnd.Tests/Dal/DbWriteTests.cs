using System;
using System.Data;
using System.Linq;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal.Db
{
    [TableMap("db_animal")]
    public class DbPet
    {
        [Key(true), FieldMap("id", ReadOnly = true)] public int mId;
        [FieldMap("name")] private string mName; // private to the class whose table it is
        public string Name { set { mName = value; } }
    }

    [TableMap("db_cat")]
    public class DbCat : DbPet
    {
        [Key(true), FieldMap("id", ReadOnly = true)] public int mCatId;
        [FieldMap("lives")] public int mLives;
    }

    [TableMap("db_item")]
    public class DbReadOnlyKeyItem
    {
        [Key, FieldMap("id", ReadOnly = true)] public int mId;
        [FieldMap("name")] public string mName;
    }

    [TableMap("db_rename", IsProc = true)]
    public class DbRename
    {
        [Key, FieldMap("id")] public int mId;
        [FieldMap("name")] public string mName;
    }

    [Collection("Db")]
    public class DbWriteTests
    {
        static DbItem Item(int id, string name) => new DbItem { mId = id, mName = name, mShade = DbShade.Dark, mUid = Guid.NewGuid(), mScore = -1 };

        static string Names(string table) => string.Join(",", MariaDb.Stream().Deserialize<DbTwoTableItem>("select id, name from " + table + " order by id").Select(i => i.mName));

        [Fact]
        public void DbInsertStoresObjectsAndFollowsTheTransaction()
        {
            DbTables.Items();
            DatabaseStream stream = MariaDb.Stream();
            DbItem a = Item(1, "a");
            stream.Insert(a, Item(2, "b"));
            DbItem back = stream.Deserialize<DbItem>("select * from db_item where id = 1")[0];
            Assert.Equal((a.mUid, DbShade.Dark, -1), (back.mUid, back.mShade, back.mScore));
            Assert.Equal(DBNull.Value, DbTables.Scalar("select score from db_item where id = 1"));

            using (IDbConnection connection = MariaDb.Factory.CreateConnection())
            {
                connection.Open();
                using (IDbTransaction tr = connection.BeginTransaction())
                {
                    stream.Insert(tr, Item(3, "c"));
                    tr.Rollback();
                }
                using (IDbTransaction tr = connection.BeginTransaction())
                {
                    stream.Insert(tr, Item(4, "d"));
                    tr.Commit();
                }
            }
            Assert.Equal("a,b,d", Names("db_item"));

            MariaDb.Run("drop table if exists db_item_copy", "create table db_item_copy like db_item");
            stream.UseTableAliasLookup = true;
            stream.AddTableAlias("db_item", "db_item_copy");
            stream.Insert(Item(5, "e"));
            Assert.Equal("e", Names("db_item_copy"));
        }

        [Fact]
        public void DbInsertWithBaseClassFillsEveryTableAndReadsTheIdentity()
        {
            DbTables.Animals();
            MariaDb.Run("insert into db_animal (name) values ('old')", "insert into db_dog (bark) values ('old')");
            DatabaseStream stream = MariaDb.Stream();
            stream.DisableAnsiWarnings = true;
            DbDog dog = new DbDog { mName = "Rex", mBark = "woof" };

            stream.InsertWithBaseClass(dog);
            Assert.Equal((2, 2), (dog.mId, dog.mDogId));
            Assert.Equal("Rex", DbTables.Scalar("select name from db_animal where id = 2"));
            Assert.Equal("woof", DbTables.Scalar("select bark from db_dog where id = 2"));

            using (IDbConnection connection = MariaDb.Factory.CreateConnection())
            {
                connection.Open();
                using IDbTransaction tr = connection.BeginTransaction();
                stream.InsertWithBaseClass(tr, new DbDog { mName = "Gone", mBark = "-" });
                tr.Rollback();
            }
            Assert.Equal(2L, DbTables.Scalar("select count(*) from db_dog"));
        }

        [Fact]
        public void DbPostInsertCommandsRunAfterInsert()
        {
            DbTables.Animals();
            MariaDb.Run("drop table if exists db_cat", "create table db_cat (id int auto_increment primary key, lives int)",
                "drop table if exists db_note", "create table db_note (v varchar(50))",
                "drop procedure if exists db_note_insert", "create procedure db_note_insert(in v varchar(50)) insert into db_note values (v)");
            try
            {
                DatabaseStream.PostInsertCommands.Add(typeof(DbCat), "db_note_insert").AddParameter("lives");
                DatabaseStream.PostInsertCommands.Add("db_animal", "exec db_note_insert").AddParameter("name");

                MariaDb.Stream().InsertWithBaseClass(new DbCat { Name = "Tom", mLives = 9 });
                Assert.Equal("9,Tom", string.Join(",", MariaDb.Stream().ExecuteScalar("select group_concat(v order by v) from db_note")));

                using (IDbConnection connection = MariaDb.Factory.CreateConnection())
                {
                    connection.Open();
                    using IDbTransaction tr = connection.BeginTransaction();
                    MariaDb.Stream().InsertWithBaseClass(tr, new DbCat { Name = "Gone", mLives = 1 });
                    tr.Rollback();
                }
                Assert.Equal(2L, DbTables.Scalar("select count(*) from db_note"));
            }
            finally
            {
                DatabaseStream.PostInsertCommands = null;
            }
        }

        [Fact]
        public void DbUpdateByKeyWritesAndFollowsTheTransaction()
        {
            DbTables.Items("(1, 'a', 1, null, 5, null)", "(2, 'b', 1, null, 6, null)");
            DatabaseStream stream = MariaDb.Stream();
            DbItem a = stream.Deserialize<DbItem>("select * from db_item where id = 1")[0];
            a.mName = "a2";
            a.mScore = -1;
            stream.UpdateByKey(a);
            Assert.Equal(DBNull.Value, DbTables.Scalar("select score from db_item where id = 1"));

            stream.UpdateByKey(new DbReadOnlyKeyItem { mId = 2, mName = "b2" });

            using (IDbConnection connection = MariaDb.Factory.CreateConnection())
            {
                connection.Open();
                using IDbTransaction tr = connection.BeginTransaction();
                stream.UpdateByKey(tr, new DbReadOnlyKeyItem { mId = 1, mName = "lost" });
                tr.Rollback();
            }
            Assert.Equal("a2,b2", Names("db_item"));

            DbTables.Animals();
            DbDog dog = new DbDog { mName = "Rex", mBark = "woof" };
            stream.InsertWithBaseClass(dog);
            dog.mName = "Max";
            stream.UpdateByKey(null, typeof(DbAnimal), dog);
            Assert.Equal("Max", DbTables.Scalar("select name from db_animal"));
        }

        [Fact]
        public void DbUpdateByKeyWithBaseClassUpdatesEveryTableOrCallsTheProcedure()
        {
            DbTables.Animals();
            DatabaseStream stream = MariaDb.Stream();
            DbDog dog = new DbDog { mName = "Rex", mBark = "woof" };
            stream.InsertWithBaseClass(dog);
            dog.mName = "Max";
            dog.mBark = "grr";
            stream.UpdateByKeyWithBaseClass(dog);
            Assert.Equal("Max", DbTables.Scalar("select name from db_animal"));
            Assert.Equal("grr", DbTables.Scalar("select bark from db_dog"));

            using (IDbConnection connection = MariaDb.Factory.CreateConnection())
            {
                connection.Open();
                using IDbTransaction tr = connection.BeginTransaction();
                dog.mName = "Lost";
                stream.UpdateByKeyWithBaseClass(tr, dog);
                tr.Rollback();
            }
            Assert.Equal("Max", DbTables.Scalar("select name from db_animal"));

            DbTables.Items("(1, 'a', 1, null, 5, null)");
            MariaDb.Run("drop procedure if exists db_rename",
                "create procedure db_rename(in name varchar(50), in id int) update db_item t set t.name = concat('p:', name) where t.id = id");
            stream.UpdateByKeyWithBaseClass(new DbRename { mId = 1, mName = "z" });
            Assert.Equal("p:z", Names("db_item"));
        }

        [Fact]
        public void DbDeleteByKeyWithBaseClassDeletesFromEveryTable()
        {
            DbTables.Animals();
            DatabaseStream stream = MariaDb.Stream();
            DbDog rex = new DbDog { mName = "Rex", mBark = "woof" }, max = new DbDog { mName = "Max", mBark = "grr" };
            stream.InsertWithBaseClass(rex);
            stream.InsertWithBaseClass(max);

            stream.DeleteByKeyWithBaseClass(rex);
            Assert.Equal("Max", DbTables.Scalar("select group_concat(name) from db_animal"));
            Assert.Equal("grr", DbTables.Scalar("select group_concat(bark) from db_dog"));

            using (IDbConnection connection = MariaDb.Factory.CreateConnection())
            {
                connection.Open();
                using IDbTransaction tr = connection.BeginTransaction();
                stream.DeleteByKeyWithBaseClass(tr, max);
                tr.Rollback();
            }
            Assert.Equal(1L, DbTables.Scalar("select count(*) from db_dog"));
        }

        [Fact]
        public void DbExecuteByParameterValuesBindsObjectFields()
        {
            DbTables.Items("(1, 'a', 1, null, 5, null)", "(2, 'b', 1, null, 6, null)");
            DatabaseStream stream = MariaDb.Stream();
            stream.ExecuteByParameterValues("update db_item set name = concat(@name, @score) where id = @id",
                new DbItem { mId = 1, mName = "x", mScore = 3 }, new DbItem { mId = 2, mName = "y", mScore = -1 });
            Assert.Equal("x3,", Names("db_item"));
        }
    }
}
