/*
 * Maps objects to database rows through per-type TypeMaps cached on the instance. It reads query
 * results into new or existing objects, and writes objects back either with generated,
 * parameterized insert, update and delete statements or as DataTable row changes committed through
 * a data adapter. Reads go through Deserialize or Fill, which reset cached column ordinals and
 * then set each mapped field, handling configured null values, enums, GUIDs and string trimming.
 * The WithBaseClass writers walk the object's class hierarchy and emit one statement per mapped
 * class, base class first, inside the caller's transaction or one of their own. The command shell
 * factory, profiling list and post-processing command lists are static, so they are shared by all
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Data.SqlClient;
namespace Dradetix.DataAccessLayer
{
    /// <summary>
    /// One instance holds the map cache, factory registrations, table aliases and option flags.
    /// These options are read during each call, so changing them between calls changes how later
    /// statements are built and how rows are read.
    /// </summary>
    public class DatabaseStream
    {
        #region implementation
        #region implement CommandTimeOut
        const bool USE_MASS_QUERY = false;
        const bool FIX_ENUM_NULL_ISSUE = false;
        /// <summary>
        /// When true, each read loop compares the running number of fields read against MaxSize.
        /// When false, the limit is off whatever MaxSize holds.
        /// </summary>
        const bool USE_MAX_SIZE_LIMIT = true;
        /// <summary>
        /// Message of the exception the read loops throw once the running field count passes
        /// MaxSize.
        /// </summary>
        public static readonly string StrDataOverflow = "Data Overflow Error: Attempt to read too much data.";
        /// <summary>
        /// Default for MaxSize, counted in fields (rows times columns), not rows or bytes. With 10
        /// columns per row it allows 200,000 rows, and the next row throws.
        /// </summary>
        public const int DEFAULT_MAX_SIZE = 2000000;
        /// <summary>
        /// Specifies an INFINITE Command Timeout for queries.  Currently, SqlConnection TimeOut specificaiton is unsupported.
        /// </summary>
        public const int INFINITE_COMMAND_TIMEOUT = 0;
        #endregion
        /// <summary>
        /// Chains through the factory constructor with a null factory, so the default persistence
        /// name is used. Calls that open their own connection dereference mConnectionFactory, so
        /// such an instance only works with methods that take a caller's command, reader,
        /// connection or transaction.
        /// </summary>
        public DatabaseStream() : this((IDBConnectionFactory)null)
        {
            this.MaxSize = DEFAULT_MAX_SIZE;
        }
        /// <summary>
        /// Static, so one shell factory wraps the commands created by every DatabaseStream instance
        /// in the process.
        /// </summary>
        private static ICommandShellFactory mCommandShellFactory;
        /// <summary>
        /// CachedInformation per Type, filled lazily by GetCache and overwritten by
        /// LoadTypeDefinitions. Hashtable.Synchronized puts a lock around each single read or
        /// write.
        /// </summary>
        private Hashtable mCache = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Persistence definition name handed to every TypeMap that GetCache builds. It is fixed at
        /// construction.
        /// </summary>
        private string mPersistanceName;
        private IDBConnectionFactory mConnectionFactory = null;
        /// <summary>
        /// Applied by CreateCommand and by the query paths. It is 0 by default, which ADO.NET
        /// providers treat as no time limit.
        /// </summary>
        private int mCommandTimeOut = INFINITE_COMMAND_TIMEOUT;
        private object mData = null;
        private bool mDeserializeIncludingInheritance = false;
        /// <summary>
        /// When set, Fill replaces a DBNull column that has no configured null value with the
        /// per-type default from GetNullValueForFieldType.
        /// </summary>
        private bool mAutoHandleNullValues = false;
        /// <summary>
        /// Non-null only while DeserializeFromMultiReturnSetWithPerformance runs. During that time
        /// Deserialize(Type, IDataReader) times each row under the PrefMon entry with this name.
        /// </summary>
        private string mUsePerformanceName = null;
        private StorageHandlerManager mStorageHandlerManager;
        /// <summary>
        /// When true, UpdateByKeyWithBaseClass and InsertWithBaseClass start their statements with
        /// set ansi_warnings off. For proc-call maps the builder is replaced, so the prefix does
        /// not survive there.
        /// </summary>
        private bool mDisableAnsiWarnings = false;

        /// <summary>
        /// Optional creation hooks per type. Deserialize(Type, IDataRecord) and
        /// DeserializeCollectionType use them instead of Activator. RegisterFactory replaces an
        /// existing entry for the same type.
        /// </summary>
        private Dictionary<Type, TypeFactoryEventHandler> mFactoryLookup = new Dictionary<Type, TypeFactoryEventHandler>();
        /// <summary>
        /// Uses the default, case-sensitive string comparer. Insert looks up the map's first table
        /// name here.
        /// </summary>
        private Dictionary<string, string> mTableAliasLookup = new Dictionary<string, string>();
        private bool mUseTableAliasLookup = false;
        /// <summary>
        /// When true, Prepare is never called. Generated key comparisons also become null-aware for
        /// keys that have a configured null value.
        /// </summary>
        private bool mStrictPrepare = false;
        private IDatabaseStreamCollectionObject mCurrentDatabaseStreamCollection = null;

        //anonymouse deserialize check fieldnames
        private bool mCheckFieldNamesBeforeUse = false;
        /// <summary>
        /// In case-insensitive mode both the record's column names and the mapped field names are
        /// lower-cased before they are compared.
        /// </summary>
        private bool mCheckFieldNameBeforeUseCaseInsensitve = false;

        /// <summary>
        /// Creates a new DatabaseStream object using the specific persistance definition defined
        /// in its creator
        /// </summary>
        /// <param name="persistanceName">The name of the persistance definition to use</param>
        public DatabaseStream(string persistanceName)
        {
            // Empty by default, so generated statements get no extra procedure call until a prefix
            // is assigned.
            this.AutoCallPrefix = string.Empty;
            mPersistanceName = persistanceName;
            // Each instance has its own handler registry, so handlers registered on one stream
            // never fire for another.
            mStorageHandlerManager = new StorageHandlerManager();
            this.MaxSize = DEFAULT_MAX_SIZE;
        }

        /// <summary>
        /// Creates a new DatabaseStream object using a specific persistance definition and
        /// a specific connection factory
        /// </summary>
        /// <param name="persistanceName">The name of the persistance definition to use</param>
        /// <param name="factory">The connection factory to use</param>
        public DatabaseStream(string persistanceName, IDBConnectionFactory factory)
            : this(persistanceName)
        {
            mConnectionFactory = factory;
        }

        /// <summary>
        /// Creates a new DatabaseStream object that uses a connection factory that is specified
        /// and that uses the "Default" persistance definition for the object
        /// </summary>
        /// <param name="factory">The connection factory to use</param>
        public DatabaseStream(IDBConnectionFactory factory)
            : this(FieldMapAttribute.DEFAULT_PERSIST_NAME, factory)
        {
            this.AutoCallPrefix = string.Empty;
        }

        /// <summary>
        /// When non-empty, the update and insert statements built by the WithBaseClass methods get
        /// an extra call to a procedure named from the table and this prefix; see CreateProcCall.
        /// </summary>
        public string AutoCallPrefix { get; set; }


        /// <summary>
        /// Upper bound on the fields read in one Deserialize or DeserializeCollectionType call. A
        /// value of 0 or less turns the check off.
        /// </summary>
        public int MaxSize { get; set; }

        public bool DisableAnsiWarnings
        {
            get
            {
                return mDisableAnsiWarnings;
            }
            set
            {
                mDisableAnsiWarnings = value;
            }
        }

        /// <summary>
        /// Read-only: the factory is fixed by the constructor.
        /// </summary>
        public IDBConnectionFactory ConnectionFactory
        {
            get
            {
                return mConnectionFactory;
            }
        }
        /// <summary>
        /// Builds a TypeMap for the type and the persistence name on first use and reuses it
        /// afterwards. Maps are shared by all later calls on this instance, including their cached
        /// column ordinals and skip marks. If two threads miss at once, each builds a map and the
        /// later store wins.
        /// </summary>
        private CachedInformation GetCache(Type type)
        {
            CachedInformation information = (CachedInformation)mCache[type];
            if (information == null)
            {
                information = new CachedInformation(new TypeMap(type, mPersistanceName));
                mCache[type] = information;
            }
            return information;
        }

        /// <summary>
        /// This method will write an object to a DataRow based on the association defined between the object and the
        /// various columns defined in the table.  Essentially, when you call this method, it is required
        /// that you have a valid persistance defintion for the supplied object.  It will then go through all of the
        /// attributes in the class and map them accordingly into the supplied DataRow
        /// </summary>
        /// <param name="row">The data row in which to store the object</param>
        /// <param name="data">The object to write into the DataRow</param>
        /// <param name="map">The TypeMap that represents the target object type</param>
        private void WriteObjectToRow(DataRow row, object data, TypeMap map)
        {
            // Fills one new row from the object's mapped fields. Read-only fields are not written,
            // so their columns keep the new row's default.
            for (int i = 0; i < map.Count; i++)
            {
                if (map[i].DatabaseInfo.ReadOnly)
                    continue;

                object val = map[i].FieldInfo.GetValue(data);
                // A value equal to the configured null value is stored as DBNull. For an int field
                // whose null value converts to -1, a field holding -1 writes DBNull and any other
                // number is written as is. ChangeType brings the configured value to the field's
                // type before comparing.
                if (map[i].DatabaseInfo.IsNullValueDefined && (val == null || val.Equals(Convert.ChangeType(map[i].DatabaseInfo.NullValue,
                    map[i].FieldInfo.FieldType))))
                    val = DBNull.Value;

                // The column is chosen by mapped database field name, so the DataTable must have
                // been built from the same map, as CreateDataTable does.
                row[map[i].DatabaseInfo.FieldName] = val;
            }
        }

        /// <summary>
        /// This will commit all the information in a data table to the table associated with
        /// the object type specified in objectType using the connection specified in <see ref="connection"/>
        /// </summary>
        /// <param name="objectType">The object type</param>
        /// <param name="table">The data table to commit to the database</param>
        /// <param name="connection">The database connection to use</param>
        private void CommitData(Type objectType, DataTable table, IDbConnection connection)
        {
            CommitData(objectType, table, connection, (IDbTransaction)null);
        }

        /// <summary>
        /// Creates the command on the connection, lets the static shell factory wrap it, and then
        /// applies this stream's timeout. A timeout of -1 leaves the command's own value in place.
        /// </summary>
        private IDbCommand CreateCommand(IDbConnection connection)
        {
            IDbCommand cmd = connection.CreateCommand();
            if (mCommandShellFactory != null)
                cmd = mCommandShellFactory.CreateShell(cmd);

            if (mCommandTimeOut != -1)
                cmd.CommandTimeout = mCommandTimeOut;

            return cmd;
        }

        /// <summary>
        /// This will commit all the information in a data table to the table associated with
        /// the object type specified in objectType using the connection/transaction specified in <see ref="connection"/> and <see ref="transaction"/>
        /// </summary>
        private void CommitData(Type objectType, DataTable table, IDbConnection connection, IDbTransaction transaction)
        {
            // Writes go only to the first mapped table name, even for types mapped to several
            // tables.
            string tableName = GetTableNames(objectType)[0];
            DataSet ds = new DataSet();
            // The table is renamed and put into a fresh DataSet because
            // DbDataAdapter.Update(DataSet) looks for the default source table name Table.
            table.TableName = "Table";
            ds.Tables.Add(table);

            using (IDbCommand cmd = this.CreateCommand(connection))
            {
                if (transaction != null)
                    cmd.Transaction = transaction;

                CommitData(cmd, objectType, ds, tableName);
            }
            // Detaches the table so the owning schedule can keep it and add it to another DataSet
            // on its next commit. A DataTable belongs to at most one DataSet.
            ds.Tables.Clear();
        }

        /// <summary>
        /// Uses a new connection and no transaction, so each row change is committed on its own.
        /// </summary>
        private void CommitData(Type objectType, DataTable table)
        {
            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                // A factory may hand back a connection that is already open, so Open is only
                // called while the Open flag is clear. The same check appears wherever a
                // connection is created below.
                if ((connection.State & ConnectionState.Open) == 0)
                    connection.Open();

                CommitData(objectType, table, connection);
            }
        }

        /// <summary>
        /// Returns the database column names, not the field names, of fields carrying KeyAttribute,
        /// in reflection order. Inherited attributes count and non-public fields are included.
        /// </summary>
        private string[] GetKeyFields(Type objectType)
        {
            ArrayList keys = new ArrayList();
            foreach (FieldInfo field in objectType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.GetCustomAttributes(typeof(KeyAttribute), true).Length == 1)
                    keys.Add(GetCache(objectType).Map.GetByFieldName(field.Name).DatabaseInfo.FieldName);
            return (string[])keys.ToArray(typeof(string));
        }

        #region taking advantage of the fact that SQL Server has no ability to specify MAX connection time
        /// <summary>
        /// This manages the actual execution of all non-query SQL calls
        /// </summary>
        /// <param name="command">The command containing the appropriate logic for the operation</param>
        /// <param name="objectType">The object type</param>
        /// <param name="dataset">The dataset to be commited</param>
        /// <param name="tableName">The table to use</param>
        private void CommitData(IDbCommand command, Type objectType, DataSet dataset, string tableName)
        {
            // Created before the update so its constructor captures the start time.
            // ProfileInfoCollection.Add later stamps the end time and duration.
            ProfileInfo profile = new ProfileInfo();

            if (mProfilingActive)
            {
                profile.TableName = tableName;
                profile.RowCount = dataset.Tables[0].Rows.Count;
            }

            // The connection factory builds the adapter around this select command. Update then
            // sends each Added, Modified or Deleted row of the first table.
            string sql = GetSelectStatement(objectType, tableName);
            command.CommandText = sql;
            command.CommandTimeout = this.mCommandTimeOut;

            IDataAdapter adapter = mConnectionFactory.CreateAdapter(command);

            try
            {
                // A profile entry is recorded only when Update completes, so a failed commit
                // leaves no entry.
                adapter.Update(dataset);
                if (mProfilingActive)
                {
                    mProfileInfoCollection.Add(profile);
                }
            }
            catch (Exception exp)
            {
                // On failure the exception and the whole dataset, as XML, are written to the
                // console before the per-row details.
                Console.WriteLine("Error in save: " + exp.ToString());
                StringWriter tempWriter = new StringWriter();
                dataset.WriteXml(tempWriter, XmlWriteMode.IgnoreSchema);
                Console.WriteLine(tempWriter.ToString());

                // Any error while printing the details is swallowed, so the DataException below
                // always wraps the original exception.
                try
                {
                    string origStr = "";
                    string curStr = "";
                    int colCount = dataset.Tables[0].Columns.Count;
                    foreach (DataRow row in dataset.Tables[0].Rows)
                    {
                        if (row.HasErrors)
                        {
                            Console.WriteLine();
                            Console.WriteLine(row.RowError);
                            DataColumn[] columnsInError = row.GetColumnsInError();
                            for (int i = 0; i < columnsInError.Length; i++)
                            {
                                Console.WriteLine("Column in error: " + columnsInError[i].ColumnName);
                            }
                            for (int i = 0; i < colCount; i++)
                            {
                                Console.WriteLine("Error row column name " + dataset.Tables[0].Columns[i].ColumnName + " value of " + row[i].ToString());

                                string str = row.GetColumnError(i);
                                if (str != null && str != String.Empty)
                                {
                                    Console.WriteLine("Column " + dataset.Tables[0].Columns[i].ColumnName + " has error: " + str);
                                }

                                // Original values exist only for rows that were Unchanged,
                                // Modified or Deleted. For those rows each column whose original
                                // and current text differ is printed, with DBNull shown as (null).
                                if (row.HasVersion(DataRowVersion.Original))
                                {
                                    if (row[i, DataRowVersion.Original] == DBNull.Value)
                                        origStr = "(null)";
                                    else
                                        origStr = row[i, DataRowVersion.Original].ToString();

                                    if (row[i, DataRowVersion.Current] == DBNull.Value)
                                        curStr = "(null)";
                                    else
                                        curStr = row[i, DataRowVersion.Current].ToString();

                                    if (origStr != curStr)
                                    {
                                        Console.WriteLine("Column " + dataset.Tables[0].Columns[i].ColumnName + " values are different");
                                        Console.WriteLine("Original: {0}", origStr);
                                        Console.WriteLine("Now: {0}", curStr);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                // The provider exception becomes the inner exception, and the table name goes into
                // the message.
                throw new DataException("Error occured in insert/update of table " + tableName + " sql error message: " + exp.Message, exp);
            }
        }
        #endregion

        public static IPostProcessingInfoCollection CreatePostProcessingCollection()
        {
            return new PostProcessingInfoCollection();
        }


        /// <summary>
        /// Process-wide: assigning it affects commands created afterwards by every instance,
        /// including the transaction paths that create commands directly.
        /// </summary>
        public static ICommandShellFactory CommandShellFactory
        {
            get
            {
                return mCommandShellFactory;
            }
            set
            {
                mCommandShellFactory = value;
            }
        }

        /// <summary>
        /// Static, so profiles from all instances collect in one list while ProfilingActive is on.
        /// Each entry gets the next sequence number from the collection.
        /// </summary>
        private static ProfileInfoCollection mProfileInfoCollection = new ProfileInfoCollection();
        private static bool mProfilingActive = false;

        public static IProfileInfoCollection ProfileInfos
        {
            get
            {
                return mProfileInfoCollection;
            }
        }

        /// <summary>
        /// Created lazily by the getters. InsertWithBaseClass looks up post-insert procedures here,
        /// first by type and then by table name.
        /// </summary>
        private static IPostProcessingInfoCollection mPostInsertCommands;
        private static IPostProcessingInfoCollection mPostUpdateCommands;

        public static IPostProcessingInfoCollection PostInsertCommands
        {
            get
            {
                if (mPostInsertCommands == null)
                    mPostInsertCommands = new PostProcessingInfoCollection();

                return mPostInsertCommands;
            }
            set
            {
                mPostInsertCommands = value;
            }
        }

        public static IPostProcessingInfoCollection PostUpdateCommands
        {
            get
            {
                if (mPostUpdateCommands == null)
                    mPostUpdateCommands = new PostProcessingInfoCollection();
                return mPostUpdateCommands;
            }
            set
            {
                mPostUpdateCommands = value;
            }
        }

        /// <summary>
        /// Resets the cached column ordinals of every cached map and the per-type column-name
        /// lists. The read paths call this first because a map may meet a query whose columns come
        /// in a different order.
        /// </summary>
        public void ClearFieldMapIndex()
        {
            foreach (CachedInformation ci in mCache.Values)
            {
                ci.Map.ClearFieldIndex();
            }
            if (mCheckNameList != null)
                mCheckNameList.Clear();
        }

        //by default, inherited class fields will not be included
        /// <summary>
        /// This will instruct the DatabaseStream to include fields that are inherited when
        /// filling objects from the database, as in a base object type.  By default, fields
        /// that are not declared by the object are not written to the database
        /// </summary>
        public bool DeserializeIncludingInheritance
        {
            get
            {
                return mDeserializeIncludingInheritance;
            }
            set
            {
                mDeserializeIncludingInheritance = value;
            }
        }

        /// <summary>
        /// This will turn on or off profiling for database api usage
        /// </summary>
        public static bool ProfilingActive
        {
            get
            {
                return mProfilingActive;
            }
            set
            {
                mProfilingActive = value;
            }
        }

        /// <summary>
        /// This represents the types of commands that can be executed
        /// </summary>
        private enum CommandExecutionType
        {
            NonQuery,
            Scalar,
        }

        /// <summary>
        /// Executes a non-query batch statement
        /// </summary>
        /// <param name="sql">The SQL to execute</param>
        /// <param name="executionType">The type of execution to perform</param>
        /// <param name="args">The arguments that define the SQL</param>
        /// <returns>The result of the command execution</returns>
        private object ExecuteCommand(string sql, CommandExecutionType executionType, params object[] args)
        {
            // string.Format runs only when arguments are given, so SQL holding literal braces can
            // be passed without arguments: select '{x}' with no args runs unchanged. Arguments are
            // written into the text, not sent as parameters.
            string finalSql = (args.Length == 0) ? sql : string.Format(sql, args);
            object result = null;

            // The connection and command are disposed on return. The command is created first and
            // the connection is opened afterwards, before execution.
            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            using (IDbCommand cmd = CreateCommand(connection))
            {
                if ((connection.State & ConnectionState.Open) == 0)
                    connection.Open();

                cmd.CommandText = finalSql;
                cmd.CommandTimeout = mCommandTimeOut;

                switch (executionType)
                {
                    case CommandExecutionType.NonQuery:
                        result = cmd.ExecuteNonQuery();
                        break;

                    case CommandExecutionType.Scalar:
                        result = cmd.ExecuteScalar();
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Executes an SQL stream of statements on the executing thread.  Any expression of the
        /// form {n}, where n represents a zero based integer number, is substituted with the 
        /// corresponding parameter.
        /// </summary>
        /// <param name="sql">The SQL to execute</param>
        /// <param name="args">The arguments to use</param>
        public object ExecuteScalar(string sql, params object[] args)
        {
            return ExecuteCommand(sql, CommandExecutionType.Scalar, args);
        }

        /// <summary>
        /// Executes an SQL string (which can contain multiple statements delimited with semi-colon ';').  Any expression of the
        /// form {n}, where n represents a zero based integer number, is substituted with the corresponding argument.
        /// </summary>
        /// <param name="sql">Sql to execute</param>
        /// <param name="args">The arguments to use</param>
        /// <returns>Number of rows affected</returns>
        public int ExecuteNonQuery(string sql, params object[] args)
        {
            // Unboxes the count from ExecuteNonQuery. Statements that report no affected rows,
            // such as SET, return -1.
            return (int)ExecuteCommand(sql, CommandExecutionType.NonQuery, args);
        }

        public object[] Deserialize(Type type)
        {
            // Reads every row of each table the type maps to with SELECT *, using one query and
            // connection per table, and concatenates the results in table order.
            TypeMap map = GetCache(type).Map;
            ArrayList ret = new ArrayList();
            for (int i = 0; i < map.TableNames.Length; i++)
                ret.AddRange(Deserialize(type, "SELECT * FROM " + map.TableNames[i]));
            // ToArray(type) creates an array whose element type is the mapped type, so callers may
            // cast the result to that array type.
            return (object[])ret.ToArray(type);
        }

        public object[] Deserialize(Type type, string sql)
        {
            object[] results = null;
            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                using (IDbCommand command = CreateCommand(connection))
                {
                    if ((connection.State & ConnectionState.Open) == 0)
                        connection.Open();

                    command.CommandText = sql;
                    command.CommandTimeout = mCommandTimeOut;


                    using (IDataReader reader = command.ExecuteReader())
                    {
                        results = Deserialize(type, reader);
                    }
                }
            }

            // Runs after the connection is closed, with the result array as the single element.
            OnResultsFetched(new object[] { results });

            return results;
        }

        /// <summary>
        /// The caller owns the command. Its connection must already be open, and the command is not
        /// disposed or given this stream's timeout.
        /// </summary>
        public object[] Deserialize(Type type, IDbCommand cmd)
        {
            object[] results = null;

            using (IDataReader reader = cmd.ExecuteReader())
            {
                results = Deserialize(type, reader);
            }

            OnResultsFetched(new object[] { results });

            return results;
        }

        public T[] Deserialize<T>(string sql) where T : class
        {
            object[] ret = Deserialize(typeof(T), sql);
            // Copies into a fresh T[]; an element that is not a T makes CopyTo throw.
            T[] newRet = new T[ret.Length];
            ret.CopyTo(newRet, 0);

            return newRet;
        }

        public T DeserializeCollection<T> (string sql) where T : class
        {
            // The cast goes through object so any class type T compiles. The returned object must
            // implement both IDatabaseStreamCollectionObject and T.
            return (T)(object)this.DeserializeCollection(typeof(T), sql);
        }


        public IDatabaseStreamCollectionObject DeserializeCollection(Type type, string sql)
        {
            // For a collection type, Deserialize returns one element: the collection built by
            // DeserializeCollectionType, which exists even when there are no rows. Null comes back
            // only for an empty array or a non-collection element.
            object[] ret = Deserialize(type, sql);
            
            if (ret.Length > 0)
                return ret[0] as IDatabaseStreamCollectionObject;
            else
                return null;
        }

        /// <summary>
        /// Hook for subclasses, called after each fetch with the fetched arrays. The base does
        /// nothing.
        /// </summary>
        protected virtual void OnResultsFetched(object[] results)
        {
        }

        /// <summary>
        /// Hook for subclasses, called after insert, update and delete operations finish, with the
        /// objects that were stored.
        /// </summary>
        protected virtual void OnDataStored(object[] data, DataStoreOperationType operationType)
        {
        }

        #region deserialize multi-return set
        /// <summary>
        /// This method is specifically used to reader data that is returned from
        /// a stored-procedure that is made up of many return statements of data that
        /// are based on different objects.  This method will return a
        /// DatabaseStreamResultWrapper that exposes a number of accesssors to the 
        /// different resultant data sets, so that the resulting data can be accessed in 
        /// either a type-safe or non-type-safe way.
        /// </summary>
        /// <param name="sql">The SQL expression to be used to query the db</param>
        /// <param name="dataTypes">The types in order of the expected return for each return set</param>
        /// <returns>A data wrapper that exposes convenient access accessor to the resultant data</returns>
        public IDatabaseStreamResultWrapper DeserializeFromMultiReturnSetEx(string sql, params Type[] dataTypes)
        {
            // Only wraps the per-set arrays from DeserializeFromMultiReturnSet.
            return new DatabaseStreamResultWrapper(this.DeserializeFromMultiReturnSet(sql, dataTypes));

        }

        public object[] DeserializeFromMultiReturnSet(string sql, params Type[] dataTypes)
        {
            // One slot per expected result set, in the order the batch returns them.
            object[] results = new object[dataTypes.Length];
            // With no types no connection is opened, but OnResultsFetched still runs on the empty
            // array.
            if (dataTypes.Length != 0)
            {
                using (IDbConnection connection = mConnectionFactory.CreateConnection())
                {
                    using (IDbCommand command = CreateCommand(connection))
                    {
                        if ((connection.State & ConnectionState.Open) == 0)
                            connection.Open();

                        command.CommandText = sql;
                        command.CommandTimeout = mCommandTimeOut;

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            for (int i = 0; i < results.Length; i++)
                            {
                                long time1 = DateTime.Now.Ticks;
                                // Each Deserialize call reads its result set to the end, which is
                                // why NextResult can then move on to the next set.
                                results[i] = Deserialize(dataTypes[i], reader);
                                long time2 = DateTime.Now.Ticks;

                                // Each slot holds the object[] from Deserialize, which is an
                                // IList, so a count and timing line is printed for every set read.
                                if (results[i] != null && results[i] is IList)
                                {
                                    Console.WriteLine("Deserialized {0:N0} of {1} in {2:N3} seconds", ((IList)results[i]).Count, dataTypes[i].Name, TimeSpan.FromTicks(time2 - time1).TotalSeconds); 
                                }

                                // If the batch returns fewer sets than types, the loop stops and
                                // the remaining slots stay null.
                                if (!reader.NextResult())
                                {
                                    break;
                                }

                            }
                        }
                    }
                }
            }
            OnResultsFetched(results);
            return results;
        }

        public object[] DeserializeFromMultiReturnSetWithPerformance(string performacneName, string sql, params Type[] dataTypes)
        {
            try
            {
                // The name lives in a field only for this call and is cleared in finally, even if
                // reading fails.
                mUsePerformanceName = performacneName;
                return DeserializeFromMultiReturnSet(sql, dataTypes);
            }
            finally
            {
                mUsePerformanceName = null;
            }
        }
        #endregion

        public void Fill(string sql, params object[] containers)
        {
            if (containers.Length == 0)
                return;

            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                using (IDbCommand command = CreateCommand(connection))
                {
                    if ((connection.State & ConnectionState.Open) == 0)
                        connection.Open();

                    command.CommandText = sql;
                    command.CommandTimeout = mCommandTimeOut;

                    using (IDataReader reader = command.ExecuteReader())
                    {
                        // Rows go to containers in order: the first row fills containers[0], the
                        // second fills containers[1]. Extra rows or extra containers are left
                        // alone.
                        Fill(reader, containers);
                    }

                    // The callback runs on every container, including those that got no row
                    // because the query returned fewer rows.
                    foreach (object container in containers)
                    {
                        if (container is IDeserializationCallback)
                            ((IDeserializationCallback)container).OnDeserialization(this);
                    }
                }
            }
        }

        /// <summary>
        /// This gets or sets the number of seconds command timeout for DB2 and SQL Server only
        /// The default value for this value is 0, which indicates NO COMMAND TIMEOUT
        /// </summary>
        public int CommandTimeOut
        {
            get
            {
                return mCommandTimeOut;
            }
            set
            {
                mCommandTimeOut = value;
            }
        }

        public object Data
        {
            get
            {
                return mData;
            }
            set
            {
                mData = value;
            }
        }

        /// <summary>
        /// Performs an update by key.  This method assumes that all the objects are the same type of object
        /// </summary>
        /// <param name="data">The list of objects to update by key</param>
        public void UpdateByKeyWithBaseClass(params object[] data)
        {
            UpdateByKeyWithBaseClass((IDbTransaction)null, data);
        }

        /// <summary>
        /// Searches from index toward the derived end of the base-first type list and returns the
        /// first table of the first map that names its own table. For types [Base using the child
        /// table name, Derived], the Base statement targets Derived's first table. Returns an empty
        /// string if no map qualifies.
        /// </summary>
        private string FindNextTableName(int index, Type[] types)
        {
            for (int i = index; i < types.Length; i++)
            {
                TypeMap map = GetCache(types[i]).Map;
                if (!map.UseChildTableName)
                {
                    return map.TableNames[0];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Performs an update by key.  This method assumes that all the objects are the same type of object
        /// </summary>
        /// <param name="data">The list of objects to update by key</param>
        public void UpdateByKeyWithBaseClass(IDbTransaction transaction, params object[] data)
        {
            if (data.Length == 0)
                return;

            // GetStorageTypes returns derived types first; reversing the list makes the base
            // class's statement run first.
            Type[] types = GetStorageTypes(data[0]);
            Array.Reverse(types);

            List<string> prepared = new List<string>();
            int typeIndex = 0;
            foreach (Type type in types)
            {
                TypeMap map = GetCache(type).Map;

                // typeIndex is this type's position, so FindNextTableName starts its search at the
                // current type.
                string tableName = (map.UseChildTableName) ? FindNextTableName(typeIndex, types) : map.TableNames[0];
                typeIndex++;

                //use semi-colon debug here in case we are executing a query pre-pended with set ansi_warnings
                string ansiWarningsPrefix = string.Empty;

                if (this.mDisableAnsiWarnings)
                    ansiWarningsPrefix = "set ansi_warnings off; ";

                // For a proc-call map the builder is replaced, which drops the ANSI prefix and the
                // SET keyword. The statement becomes exec name @a = @a , @b = @b.
                StringBuilder sql = new StringBuilder(ansiWarningsPrefix + "update " + tableName + " SET ");

                if (map.IsProcCall)
                {
                    sql = new StringBuilder("exec " + tableName + " ");
                }
            

                List<TypeMap.Map> keys = new List<TypeMap.Map>();
                // first stays false until one column has been written, so a comma goes before
                // every column except the first.
                bool first = false;
                for (int i = 0; i < map.Count; i++)
                {
                    TypeMap.Map currMap = map[i];

                    // For table updates, keys go to the WHERE clause instead of SET. For procedure
                    // calls they stay in the argument list.
                    if (currMap.IsKeyField && !map.IsProcCall)
                    {
                        keys.Add(currMap);
                        continue;
                    }

                    if (currMap.DatabaseInfo.ReadOnly)
                        continue;

                    if (first)
                        sql.Append(", ");
                    else
                        first = true;

                    if (map.IsProcCall)
                        sql.Append("@");

                    sql.Append(currMap.DatabaseInfo.FieldName + " = @" + currMap.DatabaseInfo.FieldName + " ");
                }

                if (!map.IsProcCall)
                {
                    sql.Append("where ");

                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (i != 0)
                            sql.Append(" and ");

                        // With StrictPrepare on and a configured null value, the key test also
                        // matches when both the parameter and the column are NULL. A plain col =
                        // @p never matches NULL in SQL.
                        if (this.StrictPrepare && keys[i].DatabaseInfo.IsNullValueDefined)
                        {
                            sql.Append("((@" + keys[i].DatabaseInfo.FieldName + " is null and " + keys[i].DatabaseInfo.FieldName + " is null) or");
                            sql.Append("(@" + keys[i].DatabaseInfo.FieldName + " is not null and " + keys[i].DatabaseInfo.FieldName + " = @"
                                        + keys[i].DatabaseInfo.FieldName + "))");
                        }
                        else
                        {
                            sql.Append(keys[i].DatabaseInfo.FieldName + " = @" + keys[i].DatabaseInfo.FieldName);
                        }
                    }
                }

                // The extra procedure call is appended after the WHERE clause in its own try/catch
                // block; see CreateProcCall.
                if (!string.IsNullOrEmpty(this.AutoCallPrefix))
                    sql.Append(CreateProcCall(map, false));

                prepared.Add(sql.ToString());
            }

            // With a caller's transaction, one command on its connection runs every prepared
            // statement. That command gets no timeout from this stream.
            if (transaction != null)
            {
                IDbConnection connection = transaction.Connection;
                IDbCommand cmd = connection.CreateCommand();
                if (mCommandShellFactory != null)
                    cmd = mCommandShellFactory.CreateShell(cmd);

                cmd.Transaction = transaction;

                using (cmd)
                    for (int i = 0; i < prepared.Count; i++)
                        ExecuteByParameterValues(prepared[i], connection, cmd, types[i], false, data);
            }
            else
            {
                // Without a caller's transaction, a new transaction is opened and committed after
                // all statements. If a statement throws, the transaction is disposed uncommitted,
                // which SqlClient rolls back.
                using (IDbConnection connection = mConnectionFactory.CreateConnection())
                {
                    if ((connection.State & ConnectionState.Open) == 0)
                        connection.Open();

                    using (IDbTransaction trans = connection.BeginTransaction())
                    {
                        using (IDbCommand cmd = CreateCommandWithDefaultTimeout(connection))
                        {
                            cmd.Transaction = trans;

                            // prepared[i] pairs with types[i] because both lists follow the same
                            // loop order.
                            for (int i = 0; i < prepared.Count; i++)
                                ExecuteByParameterValues(prepared[i], connection, cmd, types[i], false, data);

                            trans.Commit();
                        }
                    }
                }
            }

            // Runs only after every statement has succeeded.
            OnDataStored(data, DataStoreOperationType.Update);
        }

        /// <summary>
        /// Unlike CreateCommand it leaves CommandTimeout alone. The provider default (30 seconds
        /// for SqlCommand) or the shell's value applies.
        /// </summary>
        private IDbCommand CreateCommandWithDefaultTimeout(IDbConnection connection)
        {
            IDbCommand cmd = connection.CreateCommand();
            if (mCommandShellFactory != null)
                cmd = mCommandShellFactory.CreateShell(cmd);
            return cmd;
        }

        /// <summary>
        /// Performs an update by key.  This method assumes that all the objects are the same type of object
        /// </summary>
        /// <param name="data">The list of objects to update by key</param>
        public void UpdateByKey(params object[] data)
        {
            UpdateByKey((IDbTransaction)null, data);
        }

        /// <summary>
        /// Performs an update by key.  This method assumes that all the objects are the same type of object
        /// </summary>
        /// <param name="transaction">The transaction in which to perform the operation</param>
        /// <param name="data">The list of objects to update by key</param>
        public void UpdateByKey(IDbTransaction transaction, params object[] data)
        {
            this.UpdateByKey(transaction, null, data);
        }

        /// <summary>
        /// Performs an update by key.  This method assumes that all the objects are the same type of object
        /// </summary>
        /// <param name="transaction">The transaction in which to perform the operation</param>
        /// <param name="data">The list of objects to update by key</param>
        public void UpdateByKey(IDbTransaction transaction, Type forceType, params object[] data)
        {
            if (data.Length == 0)
                return;

            // The statement is built for the first object's type, or forceType when given, and all
            // objects are bound with that map.
            Type type = data[0].GetType();

            if (forceType != null)
                type = forceType;

            TypeMap map = GetCache(type).Map;

            // Unlike UpdateByKeyWithBaseClass, this statement gets no ansi_warnings prefix, table
            // alias or extra procedure call.
            StringBuilder sql = new StringBuilder("update " + map.TableNames[0] + " SET ");

            List<TypeMap.Map> keys = new List<TypeMap.Map>();
            bool first = false;
            for (int i = 0; i < map.Count; i++)
            {
                TypeMap.Map currMap = map[i];

                // Every key field goes to WHERE even if read-only. Other read-only fields are left
                // out of SET.
                if (currMap.IsKeyField)
                {
                    keys.Add(currMap);
                    continue;
                }

                if (currMap.DatabaseInfo.ReadOnly)
                    continue;

                if (first)
                    sql.Append(", ");
                else
                    first = true;

                sql.Append(currMap.DatabaseInfo.FieldName + " = @" + currMap.DatabaseInfo.FieldName + " ");
            }

            sql.Append("where ");

            for (int i = 0; i < keys.Count; i++)
            {
                if (i != 0)
                    sql.Append(" and ");

                if (this.StrictPrepare && keys[i].DatabaseInfo.IsNullValueDefined)
                {
                    sql.Append("((@" + keys[i].DatabaseInfo.FieldName + " is null and " + keys[i].DatabaseInfo.FieldName + " is null) or");
                    sql.Append("(@" + keys[i].DatabaseInfo.FieldName + " is not null and " + keys[i].DatabaseInfo.FieldName + " = @"
                                + keys[i].DatabaseInfo.FieldName + "))");
                }
                else
                {
                    sql.Append(keys[i].DatabaseInfo.FieldName + " = @" + keys[i].DatabaseInfo.FieldName);
                }
            }

            // With a transaction the command is built here. Without one, ExecuteByParameterValues
            // opens its own connection and runs without a transaction.
            if (transaction != null)
            {
                IDbConnection connection = transaction.Connection;
                IDbCommand cmd = connection.CreateCommand();
                if (mCommandShellFactory != null)
                    cmd = mCommandShellFactory.CreateShell(cmd);

                cmd.Transaction = transaction;

                // Binds each non-read-only field and each key as @column and runs one
                // ExecuteNonQuery per object.
                using (cmd)
                    ExecuteByParameterValues(sql.ToString(), connection, cmd, forceType, data);
            }
            else
                ExecuteByParameterValues(sql.ToString(), forceType, data);

            OnDataStored(data, DataStoreOperationType.Update);
        }

        /// <summary>
        /// Calls a stored procedure with a Procedure Parameter Collection
        /// </summary>
        /// <param name="proc">Procedure to execute</param>
        /// <param name="ppc">Procedure Parameter Collection</param>
        public void CallProc(string proc, ProcParameterCollection ppc)
        {
            // Sends each ProcParameter as a SQL Server table-valued parameter. Any connection
            // other than SqlConnection is rejected.
            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                if (connection is SqlConnection)
                {
                    using (IDbCommand command = CreateCommandWithDefaultTimeout(connection))
                    {
                        command.CommandText = proc;
                        command.CommandType = CommandType.StoredProcedure;

                        foreach (ProcParameter param in ppc)
                        {
                            // The table's shape comes from the map of the first item's type. Items
                            // are added through InsertObject, so registered storage handlers get
                            // an Insert BeforeAction for every row.
                            DataTable dt = CreateDataTable(param.Data[0].GetType());
                            foreach (object obj in param.Data)
                                InsertObject(dt, obj);

                            SqlParameter sp = new SqlParameter("@" + param.ParamName, dt);
                            // Structured plus TypeName tells SQL Server which user-defined table
                            // type the rows belong to.
                            sp.SqlDbType = SqlDbType.Structured;
                            sp.TypeName = param.TypeName;
                            command.Parameters.Add(sp);
                        }
                        if ((connection.State & ConnectionState.Open) == 0)
                            connection.Open();
                        // Runs with the provider's default timeout and no transaction.
                        command.ExecuteNonQuery();
                    }
                }
                else
                    throw new Exception("Table variable execution only supported on SQL Server");
            }
        }

        /// <summary>
        /// This performs an insert operation.  It will process the list of objects as a batch so that
        /// the method will perform the insert most efficiently
        /// </summary>
        /// <param name="data">The list of objects to perform insert on</param>
        public void InsertWithBaseClass(params object[] data)
        {
            InsertWithBaseClass((IDbTransaction)null, data);
        }

        /// <summary>
        /// This performs an insert operation.  It will process the list of objects as a batch so that
        /// the method will perform the insert most efficiently
        /// </summary>
        /// <param name="transaction">The transaction with which to perform the operation</param>
        /// <param name="data">The list of objects to perform insert on</param>
        public void InsertWithBaseClass(IDbTransaction transaction, params object[] data)
        {
            if (data.Length == 0)
                return;

            // Passing true leaves out types whose own TableMapAttribute is UpdateOnly.
            Type[] types = GetStorageTypes(data[0], true);
            Array.Reverse(types);

            List<string> prepared = new List<string>();
            int typeIndex = 0;
            List<DatabaseStream.PostProcessingCommand> ppcs = new List<PostProcessingCommand>();
            bool hasIdentity = false;

            foreach (Type type in types)
            {
                TypeMap map = GetCache(type).Map;
                // A map flagged UpdateOnly is updated by key right away, inside the caller's
                // transaction if there is one, instead of being inserted.
                if (map.UpdateOnly)
                {
                    this.UpdateByKey(transaction, type, data);
                    continue;
                }

                string tableName = map.UseChildTableName ? this.FindNextTableName(typeIndex, types) : map.TableNames[0];
                // A post-insert procedure registered for the type takes precedence over one
                // registered for the resolved table name.
                IPostProcessingInfo commandInfo = PostInsertCommands[type] ?? PostInsertCommands[tableName];

                if (commandInfo != null)
                    ppcs.Add(new PostProcessingCommand(commandInfo, data));

                typeIndex++;

                //use semi-colon debug here in case we are executing a query pre-pended with set ansi_warnings
                string ansiWarningsPrefix = string.Empty;
                if (this.mDisableAnsiWarnings)
                    ansiWarningsPrefix = "set ansi_warnings off; ";

                StringBuilder sql = new StringBuilder(ansiWarningsPrefix + "insert " + tableName + "(");
                StringBuilder sqlvalues = new StringBuilder(" values(");

                bool first = false;
                for (int i = 0; i < map.Count; i++)
                {
                    TypeMap.Map currMap = map[i];

                    // hasIdentity is declared outside the type loop, so once it is set it stays
                    // set for the types that follow.
                    if (currMap.IsIdentityField)
                        hasIdentity = true;

                    if (currMap.DatabaseInfo.ReadOnly)
                        continue;

                    if (first)
                    {
                        sql.Append(", ");
                        sqlvalues.Append(", ");
                    }
                    else
                        first = true;


                    // Column names are bracketed here, so names containing spaces or reserved
                    // words still work. Insert does not bracket them.
                    sql.Append("[" + currMap.DatabaseInfo.FieldName + "]");
                    sqlvalues.Append("@" + currMap.DatabaseInfo.FieldName);
                }

                sql.Append(") ");
                sql.Append(sqlvalues.ToString());
                sql.Append(")");

                string sql2 = string.Empty;

                // select @@identity returns the session's last identity value.
                // ExecuteByParameterValues reads it with ExecuteScalar and writes it back to the
                // object's identity field.
                if (hasIdentity)
                    sql2 += " select @@identity";

                if (!string.IsNullOrEmpty(this.AutoCallPrefix))
                    sql2 += CreateProcCall(map, true);
                
                // Final form: optional prefix, insert table([a], [b]) values(@a, @b), then the
                // optional identity select and procedure call.
                prepared.Add(sql.ToString() + " " + sql2);
            }

            if (transaction != null)
            {
                IDbConnection connection = transaction.Connection;
                IDbCommand cmd = connection.CreateCommand();
                if (mCommandShellFactory != null)
                    cmd = mCommandShellFactory.CreateShell(cmd);
                cmd.Transaction = transaction;

                // The true argument marks an insert, so a read-only identity key is not bound as a
                // parameter.
                using (cmd)
                    for (int i = 0; i < prepared.Count; i++)
                        ExecuteByParameterValues(prepared[i], connection, cmd, types[i], true, data);
            }
            else
            {
                using (IDbConnection connection = mConnectionFactory.CreateConnection())
                {
                    if ((connection.State & ConnectionState.Open) == 0)
                        connection.Open();

                    using (IDbTransaction trans = connection.BeginTransaction())
                    {
                        using (IDbCommand cmd = CreateCommandWithDefaultTimeout(connection))
                        {
                            cmd.Transaction = trans;

                            for (int i = 0; i < prepared.Count; i++)
                                ExecuteByParameterValues(prepared[i], connection, cmd, types[i], true, data);

                            trans.Commit();
                        }
                    }
                }
            }

            // with a caller's transaction the post-insert commands run in it, on its connection
            using (IDbConnection connection = transaction == null ? mConnectionFactory.CreateConnection() : null)
            {
                // connection is null when a transaction is given, so the command uses the
                // transaction's connection. The using only disposes a connection created here, and
                // a null using target is allowed.
                using (IDbCommand cmd = this.CreateCommandWithDefaultTimeout(connection ?? transaction.Connection))
                {
                    if ((cmd.Connection.State & ConnectionState.Open) == 0)
                        cmd.Connection.Open();
                    cmd.Transaction = transaction;

                    // Each post-insert procedure runs once per object, with that object's field
                    // values written into the SQL as literals.
                    foreach (DatabaseStream.PostProcessingCommand ppc in ppcs)
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            cmd.CommandText = ppc.Command.GetSqlStatement(data[i]);
                            Console.WriteLine("Executing post-insert proc: " + cmd.CommandText);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // Fires after the inserts and the post-insert procedures.
            OnDataStored(data, DataStoreOperationType.Insert);
        }

        private string CreateProcCall(TypeMap map, bool isInsert)
        {
            string sql = "exec " + map.TableNames[0] + "_" + this.AutoCallPrefix + " ";

            bool skipInitial = true;

            for (int i = 0; i < map.Count; i++)
            {
                TypeMap.Map currMap = map[i];

                if (currMap.IsKeyField && !currMap.IsIdentityField)
                {
                    if (!skipInitial)
                        sql += ", ";

                    sql += "@" + currMap.DatabaseInfo.FieldName;
                    skipInitial = false;
                }
            }

            if (!isInsert)
            {
                for (int i = 0; i < map.Count; i++)
                {
                    TypeMap.Map currMap = map[i];
                    if (currMap.IsKeyField && currMap.IsIdentityField)
                    {
                        if (!skipInitial)
                            sql += ", ";

                        sql += "@" + currMap.DatabaseInfo.FieldName;
                        skipInitial = false;
                    }
                }
            }

            return string.Format(";begin try {0} end try begin catch end catch", sql);
        }

        /// <summary>
        /// Prints the command text with each parameter name replaced by its value, for reading on
        /// the console. DBNull is shown as [NULL].
        /// </summary>
        private void DumpCommandStatement(IDbCommand cmd)
        {
            string result = cmd.CommandText;
            foreach (IDataParameter param in cmd.Parameters)
            {
                string val = (param.Value == DBNull.Value) ? "[NULL]" : param.Value.ToString();
                result = result.Replace(param.ParameterName, val);
            }
            Console.WriteLine(result);
        }

        /// <summary>
        /// Walks from the runtime type up to, but not including, object and keeps each class that
        /// declares TableMapAttribute itself (inherit false). For Manager : Employee : Person with
        /// the attribute on Manager and Person, the result is [Manager, Person]. A null target
        /// gives an empty array.
        /// </summary>
        private Type[] GetStorageTypes(object target, bool excludeUpdateOnly = false)
        {
            List<Type> workingTypes = new List<Type>();

            if (target != null)
            {
                Type type = target.GetType();

                while (type != null && type != typeof(object))
                {
                    object[] attribs = type.GetCustomAttributes(typeof(TableMapAttribute), false);
                    if (attribs.Length > 0)
                    {
                        if (excludeUpdateOnly && ((TableMapAttribute)attribs[0]).UpdateOnly)
                        {
                            // Do nothing
                        }
                        else
                            workingTypes.Add(type);
                    }

                    type = type.BaseType;
                }
            }

            return workingTypes.ToArray();
        }

        /// <summary>
        /// Performs an insert operation on a list of objects.  The insert will be done in a batch
        /// </summary>
        /// <param name="data">The list of objects to insert</param>
        public void Insert(params object[] data)
        {
            this.Insert((IDbTransaction)null, data);
        }

        /// <summary>
        /// Specifies whether table alias lookup is enabled
        /// </summary>
        public bool UseTableAliasLookup 
        {
            get
            {
                return mUseTableAliasLookup;
            }
            set
            {
                mUseTableAliasLookup = value;
            }
        }

        /// <summary>
        /// This methods registers a table alias for the specified class.  This is useful to simplify
        /// SQL Stream in the following scenario.  Suppose there is a procedure like ABC_XYZ.  In order
        /// to insert, a completely new persistance map must be created for the ABC_XYZ procedure.
        /// Using this method, a persistance map for XYZ can be used against the procedure ABC_XYZ by merely
        /// aliasing aliasing the XYZ object to ABC_XYZ.  That is to say, when the classs of type XYZ is
        /// intended to be written to the database as ABC_XYZ, an alias should be registered for the persistance.
        /// To properly do so, the table alias lookup must be enabled by setting UseTableAliasLookup to true.
        /// 
        /// Note: This method is case sensitive.  So the first parameter is a string name of the class type, including namespace.
        /// </summary>
        /// <param name="baseName">The full name of the class base type (including the namespace)</param>
        /// <param name="alias">The alias to use for the class type</param>
        public void AddTableAlias(string baseName, string alias)
        {
            // A later call with the same key replaces the alias. Aliases only take effect in
            // Insert, and only while UseTableAliasLookup is true.
            mTableAliasLookup[baseName] = alias;
        }

        /// <summary>
        /// Performs an insert operation on a list of objects.  The insert will be done in a batch
        /// </summary>
        /// <param name="transaction">The transaction with which to perform the operation</param>
        /// <param name="data">The list of objects to insert</param>
        public void Insert(IDbTransaction transaction, params object[] data)
        {
            if (data.Length == 0)
                return;

            Type type = data[0].GetType();

            TypeMap map = GetCache(type).Map;

            string tableName = map.TableNames[0];
            // The lookup key is the map's first table name; a hit replaces the table name used in
            // the INSERT.
            if (this.mUseTableAliasLookup && mTableAliasLookup.ContainsKey(tableName))
                tableName = mTableAliasLookup[tableName];


            StringBuilder sql = new StringBuilder("insert " + tableName + "(");
            StringBuilder sqlvalues = new StringBuilder(" values(");

            bool first = false;
            for (int i = 0; i < map.Count; i++)
            {
                TypeMap.Map currMap = map[i];

                if (currMap.DatabaseInfo.ReadOnly)
                    continue;

                if (first)
                {
                    sql.Append(", ");
                    sqlvalues.Append(", ");
                }
                else
                    first = true;


                // Unlike InsertWithBaseClass, column names are not bracketed here.
                sql.Append(currMap.DatabaseInfo.FieldName);
                sqlvalues.Append("@" + currMap.DatabaseInfo.FieldName);
            }

            sql.Append(") ");
            sql.Append(sqlvalues.ToString());
            sql.Append(")");

            // With a transaction the command is created on its connection and disposed in finally.
            // Without one, the statement runs on one new connection with no transaction, so each
            // row commits by itself and earlier rows stay if a later one fails.
            if (transaction != null)
            {
                IDbConnection connection = transaction.Connection;
                IDbCommand cmd = null;
                try
                {
                    cmd = connection.CreateCommand();
                    if (mCommandShellFactory != null)
                        cmd = mCommandShellFactory.CreateShell(cmd);
                    cmd.Transaction = transaction;

                    ExecuteByParameterValues(sql.ToString(), connection, cmd, data);
                }
                finally
                {
                    if (cmd != null)
                        cmd.Dispose();
                }
            }
            else
                ExecuteByParameterValues(sql.ToString(), data);

            OnDataStored(data, DataStoreOperationType.Insert);
        }

        /// <summary>
        /// Deletes a series of objects from the database based on their keys
        /// </summary>
        /// <param name="data">The objects to delete</param>
        public void DeleteByKeyWithBaseClass(params Object[] data)
        {
            DeleteByKeyWithBaseClass((IDbTransaction)null, data);
        }

        /// <summary>
        /// Deletes a series of objects from the database based on their keys, using an optional
        /// table prefix
        /// </summary>
        /// <param name="transaction">The transaction with which to perform the operation</param>
        /// <param name="data">The objects to delete</param>
        public void DeleteByKeyWithBaseClass(IDbTransaction transaction, params object[] data)
        {
            if (data.Length == 0)
                return;

            // Statements are built base class first, as in the update and insert variants.
            Type[] types = GetStorageTypes(data[0]);
            Array.Reverse(types);

            List<string> prepared = new List<string>();
            int typeIndex = 0;
            foreach (Type type in types)
            {
                TypeMap map = GetCache(type).Map;

                string tableName = (map.UseChildTableName) ? FindNextTableName(typeIndex, types) : map.TableNames[0];
                typeIndex++;

                StringBuilder sql = new StringBuilder("delete " + tableName + " ");

                List<TypeMap.Map> keys = new List<TypeMap.Map>();

                for (int i = 0; i < map.Count; i++)
                {
                    TypeMap.Map currMap = map[i];
                    if (currMap.IsKeyField)
                        keys.Add(currMap);
                }

                // A mapped type without key fields is rejected before any statement runs.
                if (keys.Count == 0)
                    throw new InvalidOperationException("The object you are trying to delete has no keys (use KeyAttribute to mark keys in the class)");

                sql.Append("where ");

                for (int i = 0; i < keys.Count; i++)
                {
                    if (i != 0)
                        sql.Append(" and ");

                    sql.Append(keys[i].DatabaseInfo.FieldName + " = @" + keys[i].DatabaseInfo.FieldName);
                }
                prepared.Add(sql.ToString());
            }

            if (transaction != null)
            {
                IDbConnection connection = transaction.Connection;
                IDbCommand cmd = connection.CreateCommand();
                if (mCommandShellFactory != null)
                    cmd = mCommandShellFactory.CreateShell(cmd);
                cmd.Transaction = transaction;

                // Only key fields are bound; see ExecuteByParameterKeysOnly.
                using (cmd)
                    for (int i = 0; i < prepared.Count; i++)
                        this.ExecuteByParameterKeysOnly(prepared[i], connection, cmd, types[i], data);
            }
            else
            {
                using (IDbConnection connection = mConnectionFactory.CreateConnection())
                {
                    if ((connection.State & ConnectionState.Open) == 0)
                        connection.Open();

                    using (IDbTransaction trans = connection.BeginTransaction())
                    {
                        using (IDbCommand cmd = CreateCommandWithDefaultTimeout(connection))
                        {
                            cmd.Transaction = trans;

                            for (int i = 0; i < prepared.Count; i++)
                                ExecuteByParameterKeysOnly(prepared[i], connection, cmd, types[i], data);

                            trans.Commit();
                        }
                    }
                }
            }

            OnDataStored(data, DataStoreOperationType.Delete);
        }

        /// <summary>
        /// This allows execution of a SQL statement with the data to perform the operation.  The data is referenced by
        /// the parameter names (with the '@' default prefix).  So for example say that the
        /// class-type in which you are trying to perform the operation defines fields like:
        /// <para>[MetaData((int)DbType.Int32, 0, false, "identity_id")] int ID</para>
        /// and:
        /// <para>[MetaData((int)DbType.String, 20, false, "first_name")] string FirstName</para>
        /// To execute an update on these object bywith the prefix in table name you would execute a sql statement like:
        /// <para>string sql = "Update Employee set first_name = @FirstName where identity_id = @ID"</para>
        /// <para>db.ExecuteBatchByParameterValues(sql, employee);</para>
        /// Where employee is of type Employee with the FirstName and ID properties set field in the parameter sql.  Since the 
        /// identity_id column is the primary key (defined by KeyAttribute), we need not worry about the where condition.  Since 
        /// the FirstName property is marked read-only, when we read the employee object from the database, the FirstName property
        /// would have no effect and so it should not be specified in the set operation in the sql.  Any expression reference by a 
        /// parameter in this method is always referenced from the actual type-map that for the class mx. (i.e. it will always reference
        /// the column name.
        /// </summary>
        /// <param name="sql">The SQL string to execute</param>
        /// <param name="data">The data beign referenced in the execution</param>
        public void ExecuteByParameterValues(string sql, params object[] data)
        {
            ExecuteByParameterValues(sql, null, data);
        }

        /// <summary>
        /// Same as ExecuteByParameterValues, except accepts a forceType, useful for when you're retrieving generated objects by Analysis Services
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="forceType"></param>
        /// <param name="data"></param>
        public void ExecuteByParameterValues(string sql, Type forceType, params object[] data)
        {
            // An empty array has nothing to bind, so no connection is opened.
            if (data.Length == 0)
                return;

            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                // This command gets no stream timeout and runs without a transaction.
                using (IDbCommand cmd = CreateCommandWithDefaultTimeout(connection))
                {
                    if ((connection.State & ConnectionState.Open) == 0)
                        connection.Open();
                    ExecuteByParameterValues(sql, connection, cmd, forceType, data);
                }
            }
        }

        /// <summary>
        /// This allows execution of a SQL statement with the data to perform the operation.  The Method uses the name of the data parameters
        /// set in the methods MetaData Attribute to reference the data to set for each parameter in the statement.  This method will throw
        /// an exception if it cannot find any attribute on the object.  
        /// 
        /// So for example, say that the
        /// class-type in which you are trying to perform the operation defines fields like:
        /// <para>[MetaData((int)DbType.Int32, 0, false, "identity_id")] int id</para>
        /// and:
        /// <para>[MetaData((int)DbType.String, 20, false, "first_name")] string firstName</para>
        /// 
        /// To execute an update on these object by could execute a sql statement like:
        /// <para>string sql = "Update Employee set first_name = @firstName where identity_id = @id"</para>
        /// <para>db.ExecuteBatchByParameterValues(sql, employee);</para>
        /// 
        /// Where employee is of type Employee with the firstName and id properties set field in the parameter sql.  Note that
        /// the name of the columns themselves have no effect and setting
        /// the sql to 
        /// <para>string sql = "Update Employee set first_name = @first_name where identity_id = id"</para>
        /// where the first_name and identity_id column headers are still denoting the columns of similar name, the ones in the reference will
        /// be treated as actual reference to the respective column.
        /// </summary>
        /// <param name="sql">The SQL string to execute</param>
        /// <param name="data">The data beign referenced in the execution</param>
        private void ExecuteByParameterValues(string sql, IDbConnection connection, IDbCommand cmd, params object[] data)
        {
            ExecuteByParameterValues(sql, connection, cmd, null, data);
        }

        /// <summary>
        /// Same as ExecuteByParameterValues, but it stores the data as the specified data type
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="connection"></param>
        /// <param name="cmd"></param>
        /// <param name="dataType"></param>
        /// <param name="IsInsertStatement"></param>
        /// <param name="data"></param>
        private void ExecuteByParameterValues(string sql, IDbConnection connection, IDbCommand cmd, Type dataType, bool IsInsertStatement, params object[] data)
        {
            try
            {
                TypeMap.Map identityMap = null;
                // The map comes from dataType, the storage class for this statement, not from each
                // object's runtime type.
                TypeMap map = GetCache(dataType).Map;
                // One command runs several prepared statements in turn, so the previous
                // statement's parameters are removed first.
                cmd.Parameters.Clear();

                for (int objectIndex = 0; objectIndex < data.Length; objectIndex++)
                {
                    if (data[objectIndex] is ISerializationCallback)
                        ((ISerializationCallback)data[objectIndex]).OnSerialize();

                    // CommandText is set again for each object. Parameters are created for the
                    // first object and then found by name for the rest.
                    cmd.CommandText = sql.ToString();

                    for (int i = 0; i < map.Count; i++)
                    {
                        // identityMap is set whenever the map has an identity field, on updates
                        // too. A statement that returns no result set makes ExecuteScalar return
                        // null, so nothing is written back.
                        if (map[i].IsIdentityField)
                            identityMap = map[i];

                        // Read-only non-key fields are not bound. Read-only keys are bound so the
                        // WHERE clause has values, except the identity key on insert, which the
                        // database generates.
                        if (map[i].DatabaseInfo.ReadOnly)
                        {
                            if (!map[i].IsKeyField)
                                continue;

                            if (IsInsertStatement && map[i].IsIdentityField)
                                continue;
                        }

                        IDataParameter param;

                        if (objectIndex == 0)
                        {
                            param = cmd.CreateParameter();
                            param.ParameterName = "@" + map[i].DatabaseInfo.FieldName;
                            cmd.Parameters.Add(param);
                        }
                        else
                            param = (IDataParameter)cmd.Parameters["@" + map[i].DatabaseInfo.FieldName];

                        object rawValue = map[i].FieldInfo.GetValue(data[objectIndex]);

                        // Fix bug for Enumerated end-types
                        if (map[i].FieldInfo.FieldType.IsEnum)
                        {
                            // Enums are sent as their Int32 value; an enum value outside the Int32
                            // range makes the conversion throw.
                            rawValue = Convert.ToInt32(rawValue);
                        }

                        // This branch runs for a raw null or when a null value is configured. A
                        // value equal to RealNullValue becomes DBNull, and DbType is set because
                        // DBNull alone gives the provider no type.
                        if (map[i].DatabaseInfo.IsNullValueDefined || rawValue == null)
                        {
                            if (map[i].DatabaseInfo.AllowNullOnEnums)
                            {
                                // rawValue is already an Int32 for enums, so it cannot equal an
                                // enum-typed RealNullValue. The second test therefore converts
                                // that null value to Int32 before comparing.
                                if ((rawValue == null || rawValue.Equals(map[i].RealNullValue)) ||
                                    ((map[i].FieldInfo.FieldType.IsEnum && rawValue.Equals(Convert.ToInt32(map[i].RealNullValue)))))
                                {
                                    param.Value = DBNull.Value;
                                    param.DbType = map[i].DbType;
                                }
                                else
                                {
                                    param.Value = rawValue;
                                }
                            }
                            else
                            {
                                if (rawValue == null || rawValue.Equals(map[i].RealNullValue))
                                {
                                    param.Value = DBNull.Value;
                                    param.DbType = map[i].DbType;
                                }
                                else
                                {
                                    param.Value = rawValue;
                                }
                            }
                        }
                        else
                            param.Value = rawValue;

                        // Large string columns are sent as DbType.String. A factory implementing
                        // IDBConnectionFactoryParameterAdjustment may then adjust the parameter
                        // further.
                        if (map[i].DatabaseInfo.IsLargeString && param.Value is string)
                        {
                            param.DbType = DbType.String;

                            if (mConnectionFactory is IDBConnectionFactoryParameterAdjustment)
                            {
                                ((IDBConnectionFactoryParameterAdjustment)mConnectionFactory).AdjustParameter(param, map[i].DatabaseInfo);
                            }
                        }


                        // Any value with a positive MaxLength is measured in its string form, and
                        // an over-long value is replaced by its first MaxLength characters:
                        // MaxLength 5 turns abcdefgh into abcde. A value within the limit keeps
                        // its original type.
                        if (map[i].DatabaseInfo.MaxLength > 0 && param.Value != null)
                        {
                            string strVal = param.Value.ToString();
                            if (strVal.Length > map[i].DatabaseInfo.MaxLength)
                                param.Value = strVal.Substring(0, map[i].DatabaseInfo.MaxLength);
                        }
                    }

                    if (objectIndex == 0)
                    {
                        // Prepare runs once, after the first object's parameters have values and
                        // types. StrictPrepare turns it off.
                        if (!this.StrictPrepare)
                        {
                            cmd.Prepare();
                        }
                    }

                    if (identityMap == null)
                        cmd.ExecuteNonQuery();
                    else
                    {
                        // @@identity comes back from SQL Server as a decimal, which
                        // SetIdentityField converts to Int32, so 42M becomes 42.
                        object identity = cmd.ExecuteScalar();
                        if (identity != null)
                            SetIdentityField(identity, data[objectIndex], identityMap);
                    }

                }
            }
            catch (Exception exp)
            {
                // Wraps any failure with the storage type's full name; only the message text of
                // the original exception is kept.
                throw new Exception(string.Format("Error in DB Storage (when storing type {0}): {1}", dataType.FullName, exp.Message));
            }
        }

        private Dictionary<string, int> TokenizeSqlParameters(string sql)
        {
            Dictionary<string, int> ret = new Dictionary<string, int>();

            string[] toks = sql.Split("(, )".ToCharArray());
            for (int i = 0; i < toks.Length; i++)
            {
                string token = toks[i].Trim();
                if (token.StartsWith("@") && !ret.ContainsKey(token))
                    ret.Add(token, i);
            }

            return ret;
        }

        /// <summary>
        /// Hidden from the debugger so stepping does not stop inside it. A value Convert.ToInt32
        /// cannot handle, such as DBNull, is reported on the console and the field keeps its old
        /// value.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        private void SetIdentityField(object identityValue, object target, TypeMap.Map map)
        {
            try
            {
                map.FieldInfo.SetValue(target, Convert.ToInt32(identityValue));
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid return value when expecting an identity (numeric result) for type: " + target.GetType().FullName);
            }
        }

        private void ExecuteByParameterValuesMass(string sql, IDbConnection connection, IDbCommand cmd, params object[] data)
        {
            Type storeType = data[0].GetType();

            TypeMap map = GetCache(storeType).Map;
            StringWriter tempWriter = new StringWriter();
            List<string> fixedNames = new List<string>();

            for (int i = 0; i < map.Count; i++)
            {
                if (map[i].DatabaseInfo.ReadOnly)
                    continue;

                fixedNames.Add(map[i].DatabaseInfo.FieldName);
            }

            // Longest names first, so that a name that is the prefix of another is not replaced within it
            fixedNames.Sort(NameSorter.Default);

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] is ISerializationCallback)
                    ((ISerializationCallback)data[i]).OnSerialize();

                cmd.CommandText = sql.ToString();

                string currentSql = (string)cmd.CommandText.Clone();

                foreach (string name in fixedNames)
                {
                    // Renamed names are first written with the $^$^$ marker instead of @, so a
                    // later, shorter name cannot match inside one already renamed. The marker is
                    // turned back into @ once all names are done.
                    currentSql = currentSql.Replace("@" + name, "$^$^$" + name + "_" + i.ToString());
                }
                currentSql = currentSql.Replace("$^$^$", "@");

                for (int j = 0; j < map.Count; j++)
                {
                    if (map[j].DatabaseInfo.ReadOnly)
                        continue;

                    IDataParameter param;
                    string tempSql = "@" + map[j].DatabaseInfo.FieldName + "_" + i.ToString();
                    param = cmd.CreateParameter();
                    param.ParameterName = tempSql;
                    cmd.Parameters.Add(param);

                    object rawValue = map[j].FieldInfo.GetValue(data[i]);

                    // Fix bug for Enumerated end-types
                    if (map[j].FieldInfo.FieldType.IsEnum)
                    {
                        rawValue = Convert.ToInt32(rawValue);
                    }

                    if (map[j].DatabaseInfo.IsNullValueDefined || rawValue == null)
                    {
                        if (rawValue == null || rawValue.Equals(map[j].RealNullValue))
                        {
                            param.Value = DBNull.Value;
                            param.DbType = map[j].DbType;
                        }
                        else
                            param.Value = rawValue;
                    }
                    else
                        param.Value = rawValue;

                    // Only string values are truncated here.
                    if (map[j].DatabaseInfo.MaxLength > 0 && param.Value is string)
                    {
                        string strVal = (string)param.Value;
                        if (strVal.Length > map[j].DatabaseInfo.MaxLength)
                            param.Value = strVal.Substring(0, map[j].DatabaseInfo.MaxLength);
                    }
                }
                // Each object's rewritten statement becomes one line of the batch.
                tempWriter.WriteLine(currentSql);

            }
            cmd.CommandText = tempWriter.ToString();
            cmd.ExecuteNonQuery();

        }

        private void ExecuteByParameterValues(string sql, IDbConnection connection, IDbCommand cmd, Type forceType, params object[] data)
        {
            Type storeType = data[0].GetType();

            if (forceType != null)
                storeType = forceType;

            TypeMap map = GetCache(storeType).Map;
            for (int objectIndex = 0; objectIndex < data.Length; objectIndex++)
            {
                if (data[objectIndex] is ISerializationCallback)
                    ((ISerializationCallback)data[objectIndex]).OnSerialize();

                cmd.CommandText = sql.ToString();
                for (int i = 0; i < map.Count; i++)
                {
                    if (map[i].DatabaseInfo.ReadOnly && !map[i].IsKeyField)
                        continue;

                    IDataParameter param;

                    if (objectIndex == 0)
                    {
                        param = cmd.CreateParameter();
                        param.ParameterName = "@" + map[i].DatabaseInfo.FieldName;
                        cmd.Parameters.Add(param);
                    }
                    else
                        param = (IDataParameter)cmd.Parameters["@" + map[i].DatabaseInfo.FieldName];

                    object rawValue = map[i].FieldInfo.GetValue(data[objectIndex]);

                    // Fix bug for Enumerated end-types
                    if (map[i].FieldInfo.FieldType.IsEnum)
                    {
                        rawValue = Convert.ToInt32(rawValue);
                    }

                    if (map[i].DatabaseInfo.IsNullValueDefined || rawValue == null)
                    {
                        if (rawValue == null || rawValue.Equals(map[i].RealNullValue))
                        {
                            param.Value = DBNull.Value;
                            param.DbType = map[i].DbType;
                        }
                        else
                            param.Value = rawValue;
                    }
                    else
                        param.Value = rawValue;

                    // Only string values are truncated here: MaxLength 3 turns abcd into abc.
                    if (map[i].DatabaseInfo.MaxLength > 0 && param.Value is string)
                    {
                        string strVal = (string)param.Value;
                        if (strVal.Length > map[i].DatabaseInfo.MaxLength)
                            param.Value = strVal.Substring(0, map[i].DatabaseInfo.MaxLength);
                    }
                }

                if (objectIndex == 0)
                {
                    if (!this.StrictPrepare)
                    {
                        cmd.Prepare();
                    }
                }
                cmd.ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Delete counterpart that binds only key fields, read-only or not. No MaxLength truncation
        /// is applied, so keys are compared at full length.
        /// </summary>
        private void ExecuteByParameterKeysOnly(string sql, IDbConnection connection, IDbCommand cmd, Type dataType, params object[] data)
        {
            try
            {
                TypeMap map = GetCache(dataType).Map;
                // Cleared because the same command runs one prepared statement per storage type.
                cmd.Parameters.Clear();
                for (int objectIndex = 0; objectIndex < data.Length; objectIndex++)
                {
                    if (data[objectIndex] is ISerializationCallback)
                        ((ISerializationCallback)data[objectIndex]).OnSerialize();

                    cmd.CommandText = sql.ToString();

                    for (int i = 0; i < map.Count; i++)
                    {
                        if (!map[i].IsKeyField)
                            continue;

                        IDataParameter param;

                        if (objectIndex == 0)
                        {
                            param = cmd.CreateParameter();
                            param.ParameterName = "@" + map[i].DatabaseInfo.FieldName;
                            cmd.Parameters.Add(param);
                        }
                        else
                            param = (IDataParameter)cmd.Parameters["@" + map[i].DatabaseInfo.FieldName];

                        object rawValue = map[i].FieldInfo.GetValue(data[objectIndex]);

                        // Fix bug for Enumerated end-types
                        if (map[i].FieldInfo.FieldType.IsEnum)
                        {
                            rawValue = Convert.ToInt32(rawValue);
                        }

                        if (map[i].DatabaseInfo.IsNullValueDefined || rawValue == null)
                        {
                            if (rawValue == null || rawValue.Equals(map[i].RealNullValue))
                            {
                                param.Value = DBNull.Value;
                                param.DbType = map[i].DbType;
                            }
                            else
                                param.Value = rawValue;
                        }
                        else
                            param.Value = rawValue;

                        if (map[i].DatabaseInfo.IsLargeString && param.Value is string)
                        {
                            param.DbType = DbType.String;
                            if (mConnectionFactory is IDBConnectionFactoryParameterAdjustment)
                            {
                                ((IDBConnectionFactoryParameterAdjustment)mConnectionFactory).AdjustParameter(param, map[i].DatabaseInfo);
                            }
                        }

                    }

                    if (objectIndex == 0)
                    {
                        if (!this.StrictPrepare)
                        {
                            cmd.Prepare();
                        }
                    }
                    cmd.ExecuteNonQuery();

                }
            }
            catch (Exception exp)
            {
                throw new Exception(string.Format("Error in DB Storage (when storing type {0}): {1}", dataType.FullName, exp.Message));
            }
        }


        public bool StrictPrepare
        {
            get
            {
                return mStrictPrepare;
            }
            set
            {
                mStrictPrepare = value;
            }
        }

        public static DbType GetDbTypeFromType(Type type)
        {
            // Parses the CLR type's simple name as a DbType member: Int32 gives DbType.Int32 and
            // String gives DbType.String. A name with no matching member, such as Nullable`1 for
            // int?, makes Enum.Parse throw.
            return (DbType)Enum.Parse(typeof(DbType), type.Name);
        }

        /// <summary>
        /// Creates the collection object through a registered factory or a possibly non-public
        /// constructor, then lets it create one item per row. Null items are skipped; the others
        /// are filled, get their deserialization callback and are added. The collection's own
        /// callback runs after the last row.
        /// </summary>
        public IDatabaseStreamCollectionObject DeserializeCollectionType(Type type, IDataReader reader)
        {
            // Cached ordinals from earlier queries are reset because this reader's column order
            // may differ.
            ClearFieldMapIndex();
            IDatabaseStreamCollectionObject result = null;

            TypeFactoryEventHandler handler = null;
            if (mFactoryLookup.TryGetValue(type, out handler))
            {
                TypeFactoryEventArgs factoryargs = new TypeFactoryEventArgs(type, reader);
                handler(this, factoryargs);
                result = factoryargs.Result as IDatabaseStreamCollectionObject;
            }
            else
                result = Activator.CreateInstance(type, true) as IDatabaseStreamCollectionObject;

            int totalFields = 0;
            while (reader.Read())
            {
                IDataRecord r = reader;
                // Counts fields the same way as Deserialize.
                totalFields += reader.FieldCount;
                if (USE_MAX_SIZE_LIMIT && MaxSize > 0 && totalFields > MaxSize)
                    throw new Exception(StrDataOverflow);
                TypeFactoryEventArgs args = new TypeFactoryEventArgs(type, r);
                result.CreateCollectionItemInstance(args);
                object o = args.Result;

                if (o == null)
                    continue;
                Fill(o, r);
                if (o is IDeserializationCallback)
                    ((IDeserializationCallback)o).OnDeserialization(this);

                result.AddDeserializedCollectionItem(o);
            }

            IDeserializationCallback cb = result as IDeserializationCallback;
            if (cb != null)
                cb.OnDeserialization(this);

            return result;
        }

        public object[] Deserialize(Type type, IDataReader reader)
        {
            // Cached ordinals and name lists are reset so that they are worked out against this
            // reader's columns.
            ClearFieldMapIndex();
            mCurrentDatabaseStreamCollection = null;

            ArrayList ret = new ArrayList();

            // Special case for collection base class -- basically looks for a driver
            // to handle the collection read in, if none is there, it calls the default
            // on on its own
            if (typeof(IDatabaseStreamCollectionObject).IsAssignableFrom(type))
            {
                // A collection type yields exactly one element, the collection holding all rows,
                // even when there are no rows.
                ret.Add(this.DeserializeCollectionType(type, reader));
            }
            else
            {
                if (mUsePerformanceName == null)
                {
                    int totalFields = 0;

                    while (reader.Read())
                    {
                        totalFields += reader.FieldCount;
                        // The total grows by the column count on each row. With 10 columns and
                        // MaxSize 2,000,000, the 200,000th row reaches exactly the limit and
                        // passes, and the next row throws.
                        if (USE_MAX_SIZE_LIMIT && MaxSize > 0 && totalFields > MaxSize)
                            throw new Exception(StrDataOverflow);

                        ret.Add(Deserialize(type, (IDataRecord)reader));
                    }
                }
                else
                {
                    int totalFields = 0;

                    while (reader.Read())
                    {
                        totalFields += reader.FieldCount;
                        if (USE_MAX_SIZE_LIMIT && MaxSize > 0 && totalFields > MaxSize)
                            throw new Exception(StrDataOverflow);

                        // Each row is timed under the named PrefMon entry, whose summary is
                        // printed after the last row.
                        using (PrefMon.Default[mUsePerformanceName].CreateHook())
                            ret.Add(Deserialize(type, (IDataRecord)reader));
                    }
                    Console.WriteLine(PrefMon.Default[mUsePerformanceName]);

                }
            }

            return (object[])ret.ToArray(type);
        }


        public void RegisterFactory(Type typeForFactory, TypeFactoryEventHandler handler)
        {
            mFactoryLookup[typeForFactory] = handler;
        }

        /// <summary>
        /// A registered factory must put a non-null object in Result, which is then filled like any
        /// other. Without a factory, a non-public parameterless constructor is allowed.
        /// </summary>
        public object Deserialize(Type type, IDataRecord record)
        {
            object result = null;

            TypeFactoryEventHandler handler = null;
            if (mFactoryLookup.TryGetValue(type, out handler))
            {
                TypeFactoryEventArgs factoryargs = new TypeFactoryEventArgs(type, record);
                handler(this, factoryargs);
                result = factoryargs.Result;
            }
            else
                result = Activator.CreateInstance(type, true);

            Fill(result, record);
            if (result is IDeserializationCallback)
                ((IDeserializationCallback)result).OnDeserialization(this);
            return result;
        }

        public void Fill(IDataReader reader, params object[] containers)
        {
            ClearFieldMapIndex();
            int i = 0;
            // Read is evaluated before the container check, so after the last container one more
            // row is read and dropped. With fewer rows than containers, the remaining containers
            // stay unfilled.
            while (reader.Read() && i < containers.Length)
            {
                Fill(containers[i], reader);
                i++;
            }
        }

        public bool AutoHandleNullValue
        {
            get
            {
                return mAutoHandleNullValues;
            }
            set
            {
                mAutoHandleNullValues = value;
            }
        }

        public object GetNullValueForFieldType(Type fieldType)
        {
            if (fieldType == typeof(System.DateTime))
                return DateTime.MinValue;
            if (fieldType == typeof(System.Int32))
                return -1;
            if (fieldType == typeof(System.Double))
                return Double.NaN;
            if (fieldType == typeof(System.Guid))
                return Guid.Empty;
            if (fieldType == typeof(System.Boolean))
                return false;
            if (fieldType == typeof(System.String))
                return System.String.Empty;

            return null;
        }

        public bool CheckFieldNamesBeforeUseCaseInsensitve
        {
            get
            {
                return mCheckFieldNameBeforeUseCaseInsensitve;
            }
            set
            {
                mCheckFieldNameBeforeUseCaseInsensitve = value;
            }
        }

        /// <summary>
        /// This property checks to see whether a filename retrieved from a database record
        /// is actually a name in the object stream box.  It is a performance hit because we
        /// have to build a dictionary from the reader to see whether the name exists, thus this
        /// increases work we need to do.  Word to the wise: avoid using this unless you really need it,
        /// i.e.: This should only be used at runtime if the TypeMap is not properly configured with the database at design
        /// time.  This is good for if you have specific queries in your application that have a variable/dynamic nature to them
        /// that would not be known at design time.  Rather than re-configure the map on the fly, this is a way to handle the
        /// stage without having to make the map too complicated
        /// </summary>
        public bool CheckFieldNamesBeforeUse
        {
            get
            {
                return mCheckFieldNamesBeforeUse;
            }
            set
            {
                mCheckFieldNamesBeforeUse = value;
                // Setting true creates the per-type name lists on first use. Setting false keeps
                // them, but Fill stops consulting them.
                if (value == true && mCheckNameList == null)
                    mCheckNameList = new Dictionary<Type, Dictionary<string, object>>();
            }
        }

        #region performance stuff

        /// <summary>
        /// Running totals of item count and elapsed ticks for one type.
        /// </summary>
        private class PerformanceData
        {
            private Type mType;
            private int mCount = 0;
            private long mTotalTicks = 0;

            public PerformanceData(Type type)
            {
                mType = type;
            }

            public void AddTimeEntry(int count, long ticks)
            {
                mCount += count;
                mTotalTicks += ticks;
            }

            public int Count
            {
                get
                {
                    return mCount;
                }
            }

            public TimeSpan Time
            {
                get
                {
                    return TimeSpan.FromTicks(mTotalTicks);
                }
            }

            public override string ToString()
            {
                if (mCount == 0 || mTotalTicks == 0)
                    return string.Format("Class: {0}, {1}", mType.FullName, "No Data Yet");

                // The average is total ticks divided by count: 4 items over 40,000 ticks average
                // 10,000 ticks, shown as 1 ms.
                return string.Format("Class: {0}, Count {1:N0}, Total Time {2}, AverageTime {3:N0} ms", mType.FullName, mCount,
                    this.Time, TimeSpan.FromTicks(mTotalTicks / mCount).TotalMilliseconds);
            }
        }

        private Dictionary<Type, PerformanceData> mPerformance = null;

        /// <summary>
        /// Gets or Sets whether performance data get gathered
        /// </summary>
        public bool GatherPerformanceData
        {
            get
            {
                return mPerformance != null;
            }
            // Turning gathering off discards the data collected; turning it back on starts empty.
            set
            {
                if (value == true && mPerformance == null)
                    mPerformance = new Dictionary<Type, PerformanceData>();
                else if (value == false)
                    mPerformance = null;
            }
        }

        #endregion

        /// <summary>
        /// Per type, the column names seen in the first record Fill met for that type since the
        /// last ClearFieldMapIndex. In case-insensitive mode they are lower-cased.
        /// </summary>
        Dictionary<Type, Dictionary<string, object>> mCheckNameList = null;

        /// <summary>
        /// Sorts names longest first. Equal lengths compare as 0, so this comparer leaves their
        /// relative order open.
        /// </summary>
        private class NameSorter : IComparer<string>
        {
            public static readonly NameSorter Default = new NameSorter();

            #region IComparer<string> Members

            public int Compare(string x, string y)
            {
                if (x.Length < y.Length)
                    return 1;
                else if (x.Length > y.Length)
                    return -1;
                else
                    return 0;
            }

            #endregion
        }


        /// <summary>
        /// Fills one object from the current record, walking its class and each base class up to
        /// object and using each class's own map. Missing or skipped columns fall back to the
        /// configured null value. Per-field errors are logged and fall back the same way, so one
        /// bad column does not stop the row.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public void Fill(object container, IDataRecord record)
        {
            Type type = container.GetType();

            Dictionary<string, object> validLookup = null;
            if (mCheckFieldNamesBeforeUse)
            {
                // The name list is built once per type from the first record seen and reused for
                // later rows, so all records of a query are taken to have the same columns.
                if (!mCheckNameList.TryGetValue(type, out validLookup))
                {
                    Console.WriteLine("Creating field name list");
                    validLookup = new Dictionary<string, object>();
                    if (mCheckFieldNameBeforeUseCaseInsensitve)
                    {
                        for (int i = 0; i < record.FieldCount; i++)
                            validLookup[record.GetName(i).ToLower()] = null;
                    }
                    else
                    {
                        for (int i = 0; i < record.FieldCount; i++)
                            validLookup[record.GetName(i)] = null;
                    }
                    mCheckNameList[type] = validLookup;
                }
            }

            for (Type currentType = type; currentType != null; currentType = currentType.BaseType)
            {
                TypeMap map = GetCache(currentType).Map;

                IDatabaseSerializable serializable = null;

                // A container implementing IDatabaseSerializable gets the first chance to store
                // each value by field name. If SetFieldValue returns false, reflection sets the
                // field instead.
                if (map.IsDatabaseSerializable)
                    serializable = container as IDatabaseSerializable;

                for (int i = 0; i < map.Count; i++)
                {
                    TypeMap.Map currMap = map[i];

                    string fieldName = currMap.DatabaseInfo.FieldName;
                    string fieldNameCheck = mCheckFieldNameBeforeUseCaseInsensitve ? fieldName.ToLower() : fieldName;

                    // Check if this database does not have a valid column for the specified field or
                    // we already know that the ordinal does't exist.  If it doesn't, at least assign a default value, since we
                    // don't want to leave the database object in an unknown state of the NULL field can be handled
                    if (map.SkipField(fieldName) || (validLookup != null && !validLookup.ContainsKey(fieldNameCheck)))
                    {
                        // A column known to be missing still resets the field to its configured
                        // null value, so the object does not keep stale data. Fields without a
                        // configured null value are left untouched.
                        if (currMap.DatabaseInfo.IsNullValueDefined)
                        {
                            if (serializable == null || !serializable.SetFieldValue(currMap.FieldInfo.Name,
                                    Convert.ChangeType(currMap.DatabaseInfo.NullValue, currMap.FieldInfo.FieldType)))
                                currMap.FieldInfo.SetValue(container, Convert.ChangeType(currMap.DatabaseInfo.NullValue, currMap.FieldInfo.FieldType));
                        }
                        continue;
                    }

                    object value = null;
                    try
                    {
                        try
                        {
                            // If you reach here, there is a database column that could correspond to the object property, so we will deserialize it

                            // Check for the existence of the columm war field.  If we either already know its ordinal position
                            // or we haven't yet calculated it, look it up
                            int ordinal = map.GetFieldIndex(i);

                            if (ordinal < 0)
                            {
                                // GetOrdinal throws IndexOutOfRangeException for an unknown
                                // column, and the handler below turns that into a permanent skip
                                // for this field.
                                ordinal = record.GetOrdinal(fieldName);
                                map.SetFieldIndex(i, ordinal);
                            }

                            object field = record.GetValue(ordinal);

                            // Guid fields accept a string column by parsing it. Other column types
                            // go on to the conversion below.
                            if (currMap.FieldInfo.FieldType == typeof(Guid))
                            {
                                if (field == null)
                                    field = Guid.Empty;
                                else if (field is string)
                                    field = new Guid(field.ToString());
                            }

                            // This handles the case in which the value is DBNull, which means either we specified a null a NULL value we must map it to
                            // or we use the default value specified by the CLR
                            if (currMap.DatabaseInfo.IsNullValueDefined && field == DBNull.Value)
                            {
                                // A configured null value takes precedence over
                                // AutoHandleNullValue.
                                value = Convert.ChangeType(currMap.DatabaseInfo.NullValue, currMap.FieldInfo.FieldType);
                            }
                            else if (mAutoHandleNullValues && field == DBNull.Value)
                            {
                                value = GetNullValueForFieldType(currMap.FieldInfo.FieldType);
                            }
                            else
                            {
                                if (currMap.FieldInfo.FieldType.IsEnum)
                                {
                                    // Enum.GetName gives the member name for a defined value,
                                    // which is parsed back to the enum. An undefined value from an
                                    // int column stays an int.
                                    string fieldStringVal = Enum.GetName(currMap.FieldInfo.FieldType, field);

                                    if (fieldStringVal != null)
                                        value = Enum.Parse(currMap.FieldInfo.FieldType, fieldStringVal);
                                    else
                                    {
                                        if (field is int)
                                            value = Convert.ChangeType(field, typeof(int));
                                    }
                                }
                                else
                                {
                                    // ReadGuidAsString puts a Guid column into a string field as
                                    // its text form.
                                    if (currMap.DatabaseInfo.ReadGuidAsString && field is Guid && field != null)
                                        field = field.ToString();
                                    value = Convert.ChangeType(field, currMap.FieldInfo.FieldType);
                                }
                            }

                            // Strings are trimmed at both ends, so leading and trailing spaces
                            // from char columns are lost. XmlValidCharsOnly then strips control
                            // characters.
                            if (value.GetType() == typeof(string))
                            {
                                value = value.ToString().Trim();
                                if (currMap.DatabaseInfo.XmlValidCharsOnly)
                                    value = ConvertToXmlCompliant((string)value, currMap.DatabaseInfo.XmlInvlalidReplacementChar);
                            }

                            if (serializable == null || !serializable.SetFieldValue(currMap.FieldInfo.Name,
                                    value))
                                currMap.FieldInfo.SetValue(container, value);
                        }
                        catch (IndexOutOfRangeException exp)
                        {
                            Console.WriteLine("***** Index Out Of Range Except for field " + fieldName + ": " + exp.Message);
                            // Marks the column so later rows go straight to the missing-column
                            // branch instead of throwing again.
                            map.MarkForSkip(fieldName);

                            // This handles default value specification and attempt to map a value
                            if (map[i].DatabaseInfo.IsNullValueDefined)
                                map[i].FieldInfo.SetValue(container, Convert.ChangeType(map[i].DatabaseInfo.NullValue, map[i].FieldInfo.FieldType));
                        }
                        catch (Exception exp2)
                        {
                            // Any other failure falls back to the defined null value, if there is one
                            Console.WriteLine("***** GENERAL Except for field: " + fieldName + ":" + exp2.Message);
                            Console.WriteLine(exp2);

                            if (map[i].DatabaseInfo.IsNullValueDefined)
                                map[i].FieldInfo.SetValue(container, Convert.ChangeType(map[i].DatabaseInfo.NullValue, map[i].FieldInfo.FieldType));
                        }
                    }
                    finally
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Drops each character below 32 except tab, CR and LF, or replaces it with the replacement
        /// string when one is given. For a, then character 1, then b, the result is a?b with
        /// replacement ? and ab with an empty replacement.
        /// </summary>
        private string ConvertToXmlCompliant(string text, string xmlReplacementChar)
        {
            if (text == null)
            {
                return null;
            }
            else
            {
                StringBuilder sb = new StringBuilder(text.Length);
                foreach (char ch in text)
                {
                    if (ch < 32 && ch != '\t' && ch != '\r' && ch != '\n')
                    {
                        if (!string.IsNullOrEmpty(xmlReplacementChar))
                            sb.Append(xmlReplacementChar);
                    }
                    else
                        sb.Append(ch);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Prints the PrefMon entry named Test, not the entry used by
        /// DeserializeFromMultiReturnSetWithPerformance.
        /// </summary>
        public void ReportStats()
        {
            Console.WriteLine(PrefMon.Default["Test"]);
        }

        /// <summary>
        /// Builds a table with the map's columns and points the caller's command at the select
        /// statement for tableName on the command's own connection. It then calls the caller's
        /// adapter Update on a dataset holding that table.
        /// </summary>
        public void Serialize(Type objectType, string tableName, IDbCommand command, IDbDataAdapter adapter)
        {
            DataTable table = CreateDataTable(objectType);
            command.CommandText = GetSelectStatement(objectType, tableName, command.Connection);
            DataSet data = new DataSet();
            data.Tables.Add(table);
            adapter.Update(data);
        }

        /// <summary>
        /// Commits all schedules in one transaction, in the order given. A failure rolls everything
        /// back and rethrows.
        /// </summary>
        public void Serialize(params IUpdateSchedule[] updaters)
        {
            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                if ((connection.State & ConnectionState.Open) == 0)
                    connection.Open();

                using (IDbTransaction tr = connection.BeginTransaction())
                {
                    try
                    {
                        // The foreach casts each item to this class's own schedule type, so any
                        // other IUpdateSchedule implementation throws InvalidCastException.
                        foreach (UpdateSchedule schedule in updaters)
                        {
                            schedule.Commit(connection, tr);
                        }
                        tr.Commit();
                    }
                    catch
                    {
                        tr.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the runtime type's map. Storage handlers for that exact type run before the row is
        /// built.
        /// </summary>
        public DataRow InsertObject(DataTable table, object data)
        {
            return InsertObject(table, data, data.GetType());
        }
        public DataRow InsertObject(DataTable table, object data, Type dataType)
        {
            foreach (ICustomStorageHandler handler in mStorageHandlerManager.GetHandlersForType(dataType))
                handler.BeforeAction(DataStoreOperationType.Insert, data);

            TypeMap map = GetCache(dataType).Map;
            DataRow row = table.NewRow();
            WriteObjectToRow(row, data, map);
            // The row is added in the Added state, so the adapter inserts it.
            table.Rows.Add(row);
            return row;
        }

        public DataRow DeleteObject(DataTable table, object data)
        {
            return DeleteObject(table, data, data.GetType());
        }

        public DataRow DeleteObject(DataTable table, object data, Type dataType)
        {
            foreach (ICustomStorageHandler handler in mStorageHandlerManager.GetHandlersForType(dataType))
                handler.BeforeAction(DataStoreOperationType.Delete, data);

            TypeMap map = GetCache(dataType).Map;
            DataRow row = table.NewRow();
            WriteObjectToRow(row, data, map);
            table.Rows.Add(row);
            // AcceptChanges makes the row Unchanged, with the object's values as its original
            // version. Delete then marks it Deleted, so the adapter treats it as a row to delete
            // without it having been read from the database.
            row.AcceptChanges();
            row.Delete();
            return row;
        }

        public DataRow UpdateObject(DataTable table, object originalData, object newData)
        {
            return this.UpdateObject(table, originalData, newData, originalData.GetType());
        }

        public DataRow UpdateObject(DataTable table, object originalData, object newData, Type dataType)
        {
            // Handlers see the new object, not the original.
            foreach (ICustomStorageHandler handler in mStorageHandlerManager.GetHandlersForType(dataType))
                handler.BeforeAction(DataStoreOperationType.Update, newData);

            TypeMap map = GetCache(dataType).Map;
            DataRow row = table.NewRow();
            // The original object's values are accepted as the row's Original version, and the new
            // object's values become Current. The result is a Modified row that carries both old
            // and new values for the adapter.
            WriteObjectToRow(row, originalData, map);
            table.Rows.Add(row);
            row.AcceptChanges();
            WriteObjectToRow(row, newData, map);
            return row;
        }

        public DataTable CreateDataTable(Type dataType)
        {
            // The table's columns follow the cached map, which is what WriteObjectToRow expects.
            return GetCache(dataType).Map.CreateDataTable();
        }

        public string GetSelectStatement(Type dataType, string tableName, IDbConnection connection)
        {
            return GetCache(dataType).GetSelectStatement(tableName, connection);
        }

        public string GetSelectStatement(Type dataType, string tableName)
        {
            // Opens a connection only so the cached information can build the select statement,
            // then closes it.
            using (IDbConnection connection = mConnectionFactory.CreateConnection())
            {
                if ((connection.State & ConnectionState.Open) == 0)
                    connection.Open();
                return GetCache(dataType).GetSelectStatement(tableName, connection);
            }
        }

        public string GetSelectStatement(object data, string tableName, IDbConnection connection)
        {
            return GetSelectStatement(data.GetType(), tableName, connection);
        }

        public string[] GetTableNames(object data)
        {
            return GetTableNames(data.GetType());
        }

        public string[] GetTableNames(Type dataType)
        {
            return GetCache(dataType).Map.TableNames;
        }

        public IUpdateSchedule CreateUpdater(Type type)
        {
            return this.CreateUpdater(type, false);
        }

        /// <summary>
        /// Builds one schedule per changed item, pairing each UnmodifiedItem with the ModifiedItems
        /// entry at the same index. All schedules are then committed in one transaction.
        /// </summary>
        public void CommitDataSet(ObjectDataSet dataset, params Type[] updateSequence)
        {
            ArrayList schedules = new ArrayList();

            foreach (IObjectDataItem item in dataset)
            {
                // Items that do not hold exactly one entry are skipped.
                if (item.Items.Length != 1)
                    continue;
                ListChangedResults results = (ListChangedResults)item.Items[0];

                if (results.HasChanges)
                {
                    UpdateSchedule schedule = new UpdateSchedule(this, results.GetStoredType());
                    for (int i = 0; i < results.NewItems.Length; i++)
                        schedule.AddNew(results.NewItems[i]);
                    for (int i = 0; i < results.ModifiedItems.Length; i++)
                        schedule.AddModified(results.UnmodifiedItem[i], results.ModifiedItems[i]);
                    for (int i = 0; i < results.DeletedItems.Length; i++)
                        schedule.AddDeleted(results.DeletedItems[i]);

                    schedules.Add(schedule);
                }
            }

            UpdateSchedule[] allSchedules = (UpdateSchedule[])schedules.ToArray(typeof(UpdateSchedule));

            using (IDbConnection connection = this.mConnectionFactory.CreateConnection())
            {
                if ((connection.State & ConnectionState.Open) == 0)
                    connection.Open();

                // On failure the transaction rolls back and the exception is rethrown.
                IDbTransaction tr = connection.BeginTransaction();
                try
                {
                    for (int i = 0; i < allSchedules.Length; i++)
                        allSchedules[i].Commit(connection, tr);

                    tr.Commit();
                }
                catch
                {
                    tr.Rollback();
                    throw;
                }
            }
        }

        public IUpdateSchedule CreateUpdater(Type type, bool autoDeterminInsertAndUpdate)
        {
            return new UpdateSchedule(this, type, autoDeterminInsertAndUpdate);
        }

        /// <summary>
        /// Collects changes for one type as Added, Modified or Deleted rows in a DataTable built
        /// from its map and sends them through CommitData. The table is cleared after each commit
        /// so the schedule can be reused.
        /// </summary>
        private class UpdateSchedule : IUpdateSchedule
        {
            private DatabaseStream mOwner;
            private Type mUpdateType;
            private DataTable mTable;
            private Hashtable mKeyedHash;

            public UpdateSchedule(DatabaseStream owner, Type type) : this(owner, type, false) { }

            public UpdateSchedule(DatabaseStream owner, Type type, bool preloadFromTable)
            {
                mOwner = owner;
                mUpdateType = type;
                mTable = mOwner.CreateDataTable(mUpdateType);

                // With preloading, every row of the type is read up front into the hashtable from
                // KeyedObject.CreateKeyedObjectHashtable, so AddNew can tell existing records from
                // new ones.
                if (preloadFromTable)
                {
                    mKeyedHash = KeyedObject.CreateKeyedObjectHashtable();
                    object[] objects = owner.Deserialize(type);
                    for (int i = 0; i < objects.Length; i++)
                        mKeyedHash.Add(objects[i], objects[i]);
                }
                else
                    mKeyedHash = null;
            }

            public void AddNew(object item)
            {
                VerifyType(item);

                // An item matching a preloaded object is recorded as a modification of that object
                // instead of an insert.
                if ((mKeyedHash != null) && (mKeyedHash.ContainsKey(item)))
                {
                    AddModified(mKeyedHash[item], item);
                    return;
                }
                mOwner.InsertObject(mTable, item, mUpdateType);
            }

            public void AddModified(object original, object modified)
            {
                VerifyType(original);
                VerifyType(modified);
                mOwner.UpdateObject(mTable, original, modified, mUpdateType);
            }

            public void AddDeleted(object original)
            {
                VerifyType(original);
                mOwner.DeleteObject(mTable, original, mUpdateType);
            }

            public void Clear()
            {
                mTable.Clear();
            }

            public void Commit()
            {
                mOwner.CommitData(mUpdateType, mTable);
                // Clears only after CommitData returns, so a failed commit leaves the pending rows
                // in place.
                this.Clear();
            }

            public void Commit(IDbConnection connection, IDbTransaction transaction)
            {
                mOwner.CommitData(mUpdateType, mTable, connection, transaction);
                this.Clear();
            }

            private void VerifyType(object item)
            {
                // Subclasses of the schedule's type are accepted; their rows are still built from
                // the schedule type's map.
                if (!mUpdateType.IsAssignableFrom(item.GetType()))
                    throw new Exception("This IUpdateSchedule can only update objects of type " + mUpdateType.FullName);
            }
        }

        public void LoadTypeDefinitions(ITypePersistanceDefinitionCollection definitions)
        {
            foreach (ITypePersistanceDefinition definition in definitions)
            {
                // Each definition replaces any cached map for its type, including one built lazily
                // earlier, so loaded definitions win from then on.
                mCache[definition.PersistedType] = new CachedInformation(new TypeMap(definition));
            }
        }

        public void LoadTypeDefinitions(string fileName)
        {
            TypePersistanceDefinitionCollection definitions = new TypePersistanceDefinitionCollection();
            definitions.FromXml(fileName);
            LoadTypeDefinitions(definitions);
        }

        public void LoadTypeDefinitions(Stream definitionStream)
        {
            TypePersistanceDefinitionCollection definitions = new TypePersistanceDefinitionCollection();
            definitions.FromXml(definitionStream);
            LoadTypeDefinitions(definitions);
        }

        /// <summary>
        /// Registry of custom storage handlers by exact entity type. mLookup holds the handler set
        /// per type, and mQuickLookup caches the array handed out, reset for a type whenever its
        /// handlers change.
        /// </summary>
        private class StorageHandlerManager : IEnumerable, IStorageHandlerManager
        {
            private Hashtable mHandlers;
            private Hashtable mQuickLookup;
            private Hashtable mLookup;
            private static readonly ICustomStorageHandler[] EMPTY = new ICustomStorageHandler[0];

            public StorageHandlerManager()
            {
                mHandlers = new Hashtable();
                mLookup = new Hashtable();
                mQuickLookup = new Hashtable();
            }

            public void RegisterHandler(ICustomStorageHandler handler)
            {
                mHandlers[handler] = null;
                AddHandlerToTypeLookup(handler);
            }

            public void UnregisterHandler(ICustomStorageHandler handler)
            {
                mHandlers.Remove(handler);
                RemoveHandlerToTypeLookup(handler);
            }

            public ICustomStorageHandler[] GetHandlersForType(Type entityType)
            {
                // Matching is by exact Type, so handlers registered for base classes or interfaces
                // are not included.
                ICustomStorageHandler[] handlers = (ICustomStorageHandler[])mQuickLookup[entityType];
                if (handlers == null)
                {
                    handlers = FindHandlersForType(entityType);
                    mQuickLookup[entityType] = handlers;
                }
                return handlers;
            }

            public System.Collections.IEnumerator GetEnumerator()
            {
                return mHandlers.Keys.GetEnumerator();
            }

            private void AddHandlerToTypeLookup(ICustomStorageHandler handler)
            {
                Hashtable types = (Hashtable)mLookup[handler.EntityType];
                if (types == null)
                {
                    types = new Hashtable();
                    mLookup[handler.EntityType] = types;
                }
                types[handler] = null;
                // Invalidates the cached array so the next GetHandlersForType rebuilds it.
                mQuickLookup[handler.EntityType] = null;
            }

            private void RemoveHandlerToTypeLookup(ICustomStorageHandler handler)
            {
                Hashtable types = (Hashtable)mLookup[handler.EntityType];
                if (types != null)
                    types.Remove(handler);
                mQuickLookup[handler.EntityType] = null;
            }

            private ICustomStorageHandler[] FindHandlersForType(Type entityType)
            {
                // Types with no handlers get the shared empty array, which is cached as well.
                ICustomStorageHandler[] result = EMPTY;
                Hashtable types = (Hashtable)mLookup[entityType];

                if (types != null)
                {
                    result = new ICustomStorageHandler[types.Count];
                    types.Keys.CopyTo(result, 0);
                }
                return result;
            }
        }

        /// <summary>
        /// Pairs a post-insert command with the objects just inserted.
        /// </summary>
        private class PostProcessingCommand
        {
            private IPostProcessingInfo mCommand;
            private object[] mTargets;

            public PostProcessingCommand(IPostProcessingInfo command, object[] targets)
            {
                mCommand = command;
                mTargets = targets;
            }

            public IPostProcessingInfo Command
            {
                get
                {
                    return mCommand;
                }
            }

            public object Targets
            {
                get
                {
                    return mTargets;
                }
            }
        }

        /// <summary>
        /// Keeps two lookups beside the list, one by class type and one by table name. Every
        /// addition goes through InsertItem, so a later entry for the same type or table replaces
        /// the earlier one in the lookup while both stay in the list.
        /// </summary>
        private class PostProcessingInfoCollection : Collection<IPostProcessingInfo>, IPostProcessingInfoCollection
        {
            private Dictionary<Type, PostProcessingInfo> mLookup;
            private Dictionary<string, PostProcessingInfo> mTableLookup;

            public PostProcessingInfoCollection()
            {
                mLookup = new Dictionary<Type, PostProcessingInfo>();
                mTableLookup = new Dictionary<string, PostProcessingInfo>();
            }

            public IPostProcessingInfo Add(Type classType, string procName)
            {
                PostProcessingInfo info = new PostProcessingInfo(classType, procName);
                base.Add(info);
                return info;
            }

            public IPostProcessingInfo Add(string tableName, string procName)
            {
                PostProcessingInfo info = new PostProcessingInfo(tableName, procName);
                base.Add(info);
                return info;
            }

            protected override void InsertItem(int index, IPostProcessingInfo item)
            {
                base.InsertItem(index, item);

                if (item.ClassType != null)
                    mLookup[item.ClassType] = (PostProcessingInfo)item;

                if (!string.IsNullOrEmpty(item.TableName))
                    mTableLookup[item.TableName] = (PostProcessingInfo)item;
            }

            /// <summary>
            /// Returns null for an unregistered type, which lets InsertWithBaseClass fall back to
            /// the table-name lookup.
            /// </summary>
            public IPostProcessingInfo this[Type type]
            {
                get
                {
                    PostProcessingInfo info;
                    if (!mLookup.TryGetValue(type, out info))
                        info = null;
                    return info;
                }
            }

            public IPostProcessingInfo this[string tableName]
            {
                get
                {
                    PostProcessingInfo info;
                    if (!mTableLookup.TryGetValue(tableName, out info))
                        info = null;
                    return info;
                }
            }

            /// <summary>
            /// One procedure to call after a store. Its arguments are mapped fields of the stored
            /// object, in the order AddParameter was called.
            /// </summary>
            private class PostProcessingInfo : IPostProcessingInfo
            {
                private Type mType;
                private string mTableName;
                private string mProcName;
                private List<FieldInfo> mParameters;
                private List<string> mColumnNames = new List<string>();

                private PostProcessingInfo(string procName)
                {
                    mProcName = procName;
                    mParameters = new List<FieldInfo>();
                }

                public PostProcessingInfo(Type type, string procName)
                    : this(procName)
                {
                    mType = type;
                    mTableName = string.Empty;
                }

                public PostProcessingInfo(string tableName, string procName)
                    : this(procName)
                {
                    mType = null;
                    mTableName = tableName;
                }

                public string GetSqlStatement(object target)
                {
                    // The result is procName followed by the literal argument list, for example
                    // AfterInsert 42,'O''Brien',null.
                    return mProcName + " " + GetFieldParams(target);
                }

                public string GetFieldParams(object target)
                {
                    StringBuilder sb = new StringBuilder();
                    // registered by table name: the columns are found on the first stored object's type
                    if (mType == null)
                    {
                        mType = target.GetType();
                        mColumnNames.ForEach(AddParameter);
                    }
                    // Arguments are joined by commas without spaces.
                    for (int i = 0; i < mParameters.Count; i++)
                    {
                        if (i != 0)
                            sb.Append(",");
                        sb.Append(GetTextValue(mParameters[i], target));
                    }
                    return sb.ToString();
                }

                /// <summary>
                /// Renders a field as a SQL literal: null as null, and DateTime quoted as
                /// MM/dd/yyyy HH:mm:ss, where / and : follow the current culture's separators.
                /// Strings are quoted with inner quotes doubled; anything else uses ToString.
                /// </summary>
                private string GetTextValue(FieldInfo info, object target)
                {
                    object value = info.GetValue(target);
                    if (value == null)
                        return "null";
                    else if (value is DateTime)
                        return "'" + ((DateTime)value).ToString("MM/dd/yyyy HH:mm:ss") + "'";
                    else if (value is string)
                        return "'" + value.ToString().Replace("'", "''") + "'";
                    else
                        return value.ToString();
                }

                /// <summary>
                /// Without a known type, the column name is queued until the type is learned.
                /// Otherwise the first field in the class hierarchy whose FieldMapAttribute names
                /// this column is added, and a column with no matching field is ignored.
                /// </summary>
                public void AddParameter(string columnName)
                {
                    if (mType == null)
                    {
                        mColumnNames.Add(columnName);
                        return;
                    }
                    for (Type type = mType; type != null; type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        FieldMapAttribute attribute = Attribute.GetCustomAttribute(field, typeof(FieldMapAttribute)) as FieldMapAttribute;
                        if (attribute != null)
                        {
                            if (attribute.FieldName == columnName)
                            {
                                mParameters.Add(field);
                                return;
                            }
                        }
                    }
                }

                public Type ClassType
                {
                    get
                    {
                        return mType;
                    }
                }

                public string TableName
                {
                    get
                    {
                        return mTableName;
                    }
                }
            }
        }

        /// <summary>
        /// Timing record for one adapter commit. The constructor stamps the start;
        /// ProfileInfoCollection.Add sets the end, duration and sequence.
        /// </summary>
        private class ProfileInfo : IProfileInfo
        {
            private string mTableName = "";
            private int mRowCount = 0;
            private long mStartTicks = 0;
            private long mEndTicks = 0;
            private long mDurationTicks = 0;
            private int mSequence = 0;

            public ProfileInfo()
            {
                StartTicks = DateTime.Now.Ticks;
            }

            public string TableName
            {
                get
                {
                    return mTableName;
                }
                set
                {
                    mTableName = value;
                }
            }

            public int RowCount
            {
                get
                {
                    return mRowCount;
                }
                set
                {
                    mRowCount = value;
                }
            }

            public long StartTicks
            {
                get
                {
                    return mStartTicks;
                }
                set
                {
                    mStartTicks = value;
                }
            }

            public long EndTicks
            {
                get
                {
                    return mEndTicks;
                }
                set
                {
                    mEndTicks = value;
                }
            }

            public long DurationTicks
            {
                get
                {
                    return mDurationTicks;
                }
                set
                {
                    mDurationTicks = value;
                }
            }

            public int Sequence
            {
                get
                {
                    return mSequence;
                }
                set
                {
                    mSequence = value;
                }
            }
        }

        private class ProfileInfoCollection : CollectionBase, IProfileInfoCollection
        {
            private int mSequence = 0;

            public ProfileInfoCollection()
            {
            }

            /// <summary>
            /// Stamps the sequence (1 for the first entry) and the end time, and computes the
            /// duration as end minus start ticks.
            /// </summary>
            public void Add(ProfileInfo profileInfo)
            {
                mSequence++;
                profileInfo.Sequence = mSequence;
                profileInfo.EndTicks = DateTime.Now.Ticks;
                profileInfo.DurationTicks = profileInfo.EndTicks - profileInfo.StartTicks;
                List.Add(profileInfo);
            }

            public IProfileInfo this[int index]
            {
                get
                {
                    return (IProfileInfo)InnerList[index];
                }
            }
        }
        #endregion

        public IStorageHandlerManager CustomStorageHandlerManager
        {
            get
            {
                return mStorageHandlerManager;
            }
        }
    }

    /// <summary>
    /// Contract for batching changes to objects of one type and writing them, with or without a
    /// caller's connection and transaction.
    /// </summary>
    public interface IUpdateSchedule
    {
        void AddNew(object item);
        void AddModified(object original, object modified);
        void AddDeleted(object original);
        /// <summary>
        /// Commits on the given connection inside the given transaction.
        /// </summary>
        void Commit(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction);
        /// <summary>
        /// Commits on a new connection of its own.
        /// </summary>
        void Commit();
        /// <summary>
        /// Discards pending rows without writing them.
        /// </summary>
        void Clear();
    }
}
