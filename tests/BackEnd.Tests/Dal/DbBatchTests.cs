using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Dradetix.DataAccessLayer;
using Microsoft.Data.SqlClient;
using Xunit;

namespace BackEnd.Tests.Dal.Db
{
    public class DbPlain
    {
        public int mId;
        public string mName;
        public int mScore;
    }

    [TableMap("backend_test.db_scripted")]
    public class DbScripted
    {
        [FieldMap("id")] public int mId;
        [FieldMap("name")] public string mName;
        [FieldMap("stamp")] public DateTime mWhen;
        [FieldMap("ratio")] public double mRatio;
    }

    [TableMap("db_unscripted")]
    public class DbUnscripted
    {
        [FieldMap("id")] public int mId;
    }

    class DbCountingHandler : ICustomStorageHandler
    {
        public List<DataStoreOperationType> Seen = new List<DataStoreOperationType>();
        public Type EntityType => typeof(DbItem);
        public bool BeforeAction(DataStoreOperationType action, object entity) { Seen.Add(action); return true; }
        public void AfterAction(DataStoreOperationType action, object entity) { }
    }

    class DbRecordingShell : DbCommandShell
    {
        public static List<string> Seen = new List<string>();
        public DbRecordingShell(IDbCommand target) : base(target) { }
        protected override void ReportExecutionTime(DateTime start, DateTime end) { lock (Seen) Seen.Add(CommandText); }
    }

    class DbRecordingShellFactory : ICommandShellFactory
    {
        public IDbCommand CreateShell(IDbCommand command) => new DbRecordingShell(command);
    }

    [Collection("Db")]
    public class DbBatchTests
    {
        static string Rows() => string.Join(",", MariaDb.Stream().Deserialize<DbItem>("select * from db_item order by id").Select(i => i.mId + i.mName));

        static DbItem Item(int id, string name) => new DbItem { mId = id, mName = name, mShade = DbShade.Light, mScore = -1 };

        [Fact]
        public void DbCommitDataSetAndUpdatersSaveThroughTheAdapter()
        {
            DbTables.Items($"(1, 'a', 1, '{Guid.Empty}', null, null)", $"(2, 'b', 1, '{Guid.Empty}', null, null)");
            DatabaseStream stream = MariaDb.Stream();
            DbItem a = stream.Deserialize<DbItem>("select * from db_item where id = 1")[0];
            DbItem b = stream.Deserialize<DbItem>("select * from db_item where id = 2")[0];
            DbItem a2 = Item(1, "A");
            ObjectDataSet changes = new ObjectDataSet();
            changes.Add("items", typeof(DbItem), new ListChangedResults(new object[] { Item(3, "c") }, new object[] { b }, new object[] { a2 }, new object[] { a }));

            DatabaseStream.ProfilingActive = true;
            int profiles = DatabaseStream.ProfileInfos.Count;
            try
            {
                stream.CommitDataSet(changes);
            }
            finally
            {
                DatabaseStream.ProfilingActive = false;
            }
            Assert.Equal("1A,3c", Rows());
            IProfileInfo profile = DatabaseStream.ProfileInfos[profiles];
            Assert.Equal(("db_item", 3), (profile.TableName, profile.RowCount));

            DbCountingHandler handler = new DbCountingHandler();
            stream.CustomStorageHandlerManager.RegisterHandler(handler);
            IUpdateSchedule updater = stream.CreateUpdater(typeof(DbItem));
            updater.AddNew(Item(4, "d"));
            updater.AddModified(a2, Item(1, "A2"));
            updater.Commit();
            Assert.Equal("1A2,3c,4d", Rows());
            Assert.Equal(new[] { DataStoreOperationType.Insert, DataStoreOperationType.Update }, handler.Seen);
            stream.CustomStorageHandlerManager.UnregisterHandler(handler);
            updater.AddDeleted(Item(4, "d"));
            Assert.Equal(2, handler.Seen.Count);
            updater.Clear();

            IUpdateSchedule good = stream.CreateUpdater(typeof(DbItem)), clash = stream.CreateUpdater(typeof(DbItem));
            good.AddNew(Item(5, "e"));
            clash.AddNew(Item(1, "dup"));
            Assert.Throws<DataException>(() => stream.Serialize(good, clash));
            Assert.Equal("1A2,3c,4d", Rows());
            good.AddNew(Item(5, "e"));
            stream.Serialize(good);
            Assert.Equal("1A2,3c,4d,5e", Rows());
        }

        [Fact]
        public void DbDataTableRowsFromObjects()
        {
            DbTables.Items();
            DatabaseStream stream = MariaDb.Stream();
            DataTable table = stream.CreateDataTable(typeof(DbItem));
            DataRow added = stream.InsertObject(table, Item(1, "a"));
            DataRow changed = stream.UpdateObject(table, Item(2, "b"), Item(2, "b2"));
            DataRow deleted = stream.DeleteObject(table, Item(3, "c"));

            Assert.Equal((DataRowState.Added, DataRowState.Modified, DataRowState.Deleted), (added.RowState, changed.RowState, deleted.RowState));
            Assert.Equal(("b", "b2"), (changed["name", DataRowVersion.Original], changed["name"]));
            Assert.Equal(DBNull.Value, added["note"]);
            Assert.Equal(DBNull.Value, added["score"]);
            Assert.Equal(new[] { "db_item" }, stream.GetTableNames(typeof(DbItem)));
            Assert.Equal("SELECT id,name,shade,uid,score,note FROM db_item", stream.GetSelectStatement(typeof(DbItem), "db_item"));

            ObjectErrorCollection errors = new ObjectErrorCollection();
            DbItem entity = Item(1, "a");
            errors.Add(added, entity);
            Assert.Empty(errors.GetErrors());
            added.SetColumnError("name", "too short");
            IObjectError error = errors.GetErrors().Single();
            Assert.Equal(("mName", "too short", (object)entity), (error.FieldName, error.Message, error.Entity));
        }

        [Fact]
        public void DbTypeDefinitionsFromXmlMapPlainClasses()
        {
            MariaDb.Run("drop table if exists db_plain", "create table db_plain (id int primary key, name varchar(50), score int null)");
            string file = Path.Combine(Path.GetTempPath(), "db_typedefs_" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, $@"<typedefs>
  <typedef type=""{typeof(DbPlain).FullName}, {typeof(DbPlain).Assembly.GetName().Name}"" table=""db_plain"">
    <fieldDefs type="""">
      <fieldDef variable=""mId"" column=""id"" ignore=""False"" readonly=""False"" />
      <fieldDef variable=""mName"" column=""name"" ignore=""False"" readonly=""False"" />
      <fieldDef variable=""mScore"" column=""score"" ignore=""False"" readonly=""False"" nullEquivalent=""0"" />
    </fieldDefs>
  </typedef>
</typedefs>");
            try
            {
                DatabaseStream stream = MariaDb.Stream();
                stream.LoadTypeDefinitions(file);
                stream.Insert(new DbPlain { mId = 1, mName = "p", mScore = 0 });
                Assert.Equal(DBNull.Value, DbTables.Scalar("select score from db_plain"));
                DbPlain back = stream.Deserialize<DbPlain>("select * from db_plain")[0];
                Assert.Equal((1, "p", 0), (back.mId, back.mName, back.mScore));

                TypePersistanceDefinitionCollection definitions = new TypePersistanceDefinitionCollection();
                definitions.FromXml(file);
                MemoryStream xml = new MemoryStream();
                definitions.ToXml(xml);
                TypePersistanceDefinitionCollection again = new TypePersistanceDefinitionCollection();
                again.FromXml(new MemoryStream(xml.ToArray()));
                ITypePersistanceDefinition plain = again[typeof(DbPlain)];
                Assert.Equal("db_plain", plain.TableName);
                Assert.Equal(new[] { "id", "name", "score" }, plain.Field(typeof(DbPlain)).ToArray().Select(f => f.FieldInTable));
                Assert.Equal("0", plain.Field(typeof(DbPlain))["mScore"].NullEquivalent);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DbClassSqlScriptorWritesARunnableCreateTable()
        {
            string sql = ClassSqlScriptor.ToSql(typeof(DbScripted), "made by a test");
            Assert.StartsWith("/* made by a test */", sql);
            Assert.EndsWith(");" + Environment.NewLine, sql);

            DatabaseStream stream = MariaDb.Stream();
            MariaDb.Run("create table if not exists db_scripted (x int)");
            stream.ExecuteNonQuery(sql);
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
            stream.Insert(new DbScripted { mId = 1, mName = "s", mWhen = when, mRatio = 0.5 });
            DbScripted back = stream.Deserialize<DbScripted>("select * from backend_test.db_scripted")[0];
            Assert.Equal(("s", when, 0.5), (back.mName, back.mWhen, back.mRatio));

            Assert.Equal("", ClassSqlScriptor.ToSql(typeof(DbUnscripted), null));
        }

        [Fact]
        public void DbCommandShellFactorySeesEveryCommand()
        {
            DbTables.Items();
            DbTables.Animals();
            DatabaseStream stream = MariaDb.Stream();
            DbRecordingShell.Seen.Clear();
            DatabaseStream.CommandShellFactory = new DbRecordingShellFactory();
            try
            {
                stream.Insert(Item(1, "a"));
                stream.UpdateByKey(Item(1, "b"));
                stream.Deserialize<DbItem>("select * from db_item");
                stream.ExecuteScalar("select count(*) from db_item");
                stream.InsertWithBaseClass(new DbDog { mName = "Rex" });
                stream.DeleteByKeyWithBaseClass(new DbDog { mId = 1, mDogId = 1 });
            }
            finally
            {
                DatabaseStream.CommandShellFactory = null;
            }
            string[] seen = DbRecordingShell.Seen.Where(s => s.Contains("db_")).Select(s => s.Split(' ')[0]).ToArray();
            Assert.Equal(new[] { "insert", "update", "select", "select", "insert", "insert", "delete", "delete" }, seen);

            // CommitDataSet hands a shell to the SQL Server factory's adapter too
            var command = new SqlCommand("select 1");
            var adapter = (SqlDataAdapter)new SqlDBConnectionFactory("Server=none").CreateAdapter(new DbRecordingShell(command));
            Assert.Same(command, adapter.SelectCommand);

            // SqlServerDbConnectionFactory's adapter runs the command that NewCommand made (its connection built here, never opened)
            Type type = typeof(SqlServerDbConnectionFactory).GetNestedType("DatabaseConnection", BindingFlags.NonPublic);
            IDatabaseConnection con = (IDatabaseConnection)Activator.CreateInstance(type);
            type.GetField("mConnection").SetValue(con, new SqlConnection("Server=none"));
            con.NewCommand();
            type.GetField("mAdapter").SetValue(con, new SqlDataAdapter((SqlCommand)con.Command));
            con.NewCommand();
            Assert.Same(con.Command, ((SqlDataAdapter)con.Adapter).SelectCommand);
        }

        [Fact]
        public void DbCallProcRunsOnlyOnSqlServer()
        {
            ProcParameterCollection parameters = new ProcParameterCollection();
            parameters.Add("items", "dbo.ItemTable", new object[] { Item(1, "a") });

            Exception refused = Assert.Throws<Exception>(() => MariaDb.Stream().CallProc("db_items_in", parameters));
            Assert.Equal("Table variable execution only supported on SQL Server", refused.Message);

            // A SQL Server factory that does not open its connections: the call is built (table-valued parameter included),
            // opens the connection and gets as far as the server, here a closed local port.
            DatabaseStream sqlServer = new DatabaseStream(new SqlDBConnectionFactory("Server=127.0.0.1,1;Database=none;User ID=x;Password=x;Encrypt=false;Connect Timeout=2;Connect Retry Count=0"));
            Assert.Throws<SqlException>(() => sqlServer.CallProc("db_items_in", parameters));
        }
    }
}
