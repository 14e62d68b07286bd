using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;

namespace Dradetix.DataAccessLayer
{
	public class TypeMap : CollectionBase
	{
		private string [] mTableNames;
		private Type mType;
		private string mPersistanceName;
		private Hashtable mLookup;
		private Hashtable mLookupByFieldName;
		/// <summary>
		/// marks on construction, and will tell the persistance stream not to re-persist this item.
		/// The persistance stream can reset its own 'skip list' so that it will expire the object.
		/// </summary>
		private Hashtable mSkipList;

		private DataTable mDataTable = null;
		private bool mIsDatabaseSerializable = false;

		private bool mUseInheritedMappings;
		private InheritMapAttribute [] mInheritanceMaps = InheritMapAttribute.EMPTY;

		protected TypeMap()
		{
			mLookup = new Hashtable();
			mLookupByFieldName = new Hashtable();
			mSkipList = new Hashtable();
			IsProcCall = false;
		}

		public TypeMap(object source, string persistanceName) : this(source.GetType(), persistanceName)
		{
		}

		bool mUseChildTableName;
		
		public TypeMap (Type sourceType, string persistanceName) : this()
		{
			mType = sourceType;
			mIsDatabaseSerializable = typeof(IDatabaseSerializable).IsAssignableFrom(mType);

			mPersistanceName = persistanceName.ToLower();

			// each FieldInfo can have multiple mappings.  The same field in any object can
			// be mapped to several tables, or columns.
			foreach (TableMapAttribute attr in sourceType.GetCustomAttributes(typeof(TableMapAttribute), true))
			{
				if (attr.PersistanceName == mPersistanceName)
				{
					mTableNames = attr.TableNames;
					mUseChildTableName = attr is UseChildTableMap;
					IsProcCall = attr.IsProc;
					UpdateOnly = attr.UpdateOnly;
					break;
				}
			}

			List<InheritMapAttribute> inheritanceMaps = new List<InheritMapAttribute>();
			foreach (InheritMapAttribute attr in sourceType.GetCustomAttributes(typeof(InheritMapAttribute), true))
				inheritanceMaps.Add (attr);
			mInheritanceMaps = inheritanceMaps.ToArray();

			object [] attrs = mType.GetCustomAttributes(typeof(InheritFieldMappingsAttribute), false);
			mUseInheritedMappings = attrs.Length > 0 && 
				((InheritFieldMappingsAttribute) attrs[0]).InheritFieldMappings;

			// add all of my fields
			AddFieldsForType (mType);
		}

		/// <summary>
		/// the definition contains the mappings which are needed.
		/// </summary>
		/// <param name="definition"></param>
		public TypeMap(ITypePersistanceDefinition definition) : this()
		{
			mType = definition.PersistedType;
			mIsDatabaseSerializable = typeof(IDatabaseSerializable).IsAssignableFrom(mType);

			mPersistanceName = string.Empty;
			mTableNames = new string[] {definition.TableName};
			foreach (IFieldPersistedDefinitionCollection fieldDefinitionArray in definition.Fields())
			{
				foreach (IFieldPersistedDefinition fd in fieldDefinitionArray)
				{
					if (!fd.Ignored)
					{
						FieldInfo info = fieldDefinitionArray.DefiningType.GetField(fd.VariableName, FieldMapAttribute.BINDING_FLAGS);
						FieldMapAttribute attr = FieldMapAttribute.FromDefinition(fd);
						TypeMap.Map map = new TypeMap.Map (info, attr);
						InnerList.Add (map);
						mLookupByFieldName.Add(info.Name, map);
						if (!map.DatabaseInfo.ReadOnly)
							mLookup.Add(map.DatabaseInfo.FieldName.ToLower(), map);
					}
				}
			}

		}

		public class Map
		{
			private FieldInfo mFieldInfo;
			private FieldMapAttribute mDatabaseInfo;
			private bool mIsKeyField;
			private bool mIsIdentityField = false;
			private DbType mDbType;
			private object mNullValue;

			[System.Diagnostics.DebuggerHidden]
			internal Map (FieldInfo fieldInfo, 
				FieldMapAttribute dbInfo)
			{
				mFieldInfo = fieldInfo;
				mDatabaseInfo = dbInfo;

				object [] keyAttrs = mFieldInfo.GetCustomAttributes(typeof(KeyAttribute), true);
				if (keyAttrs.Length == 0)
					mIsKeyField = false;
				else
				{
					mIsKeyField = true;
					KeyAttribute attr = keyAttrs[0] as KeyAttribute;
					if (attr != null && attr.IsIdentity) mIsIdentityField = true;
				}

				try
				{
					if (mFieldInfo.FieldType.IsEnum)
						mDbType = DatabaseStream.GetDbTypeFromType(typeof (int));
					else
						mDbType = DatabaseStream.GetDbTypeFromType(mFieldInfo.FieldType);
				}
				catch
				{
					mDbType = DbType.String;
				}

				if (mDatabaseInfo.IsNullValueDefined)
				{
					// Try to convert to the proper type so all of the Equals operators work
					// with the actual object type.  We don't need to Convert if the FieldInfo.DefaultValue
					// was sucessfully converted
					try
					{
						mNullValue = Convert.ChangeType(mDatabaseInfo.NullValue, mFieldInfo.FieldType);
					}
					catch
					{
						mNullValue = mDatabaseInfo.NullValue;
					}
				}
			}

			public FieldInfo FieldInfo {get {return mFieldInfo;}}
			public FieldMapAttribute DatabaseInfo {get {return mDatabaseInfo;}}
			public bool IsIdentityField {get {return mIsIdentityField;}}
			public bool IsKeyField {get {return mIsKeyField;}}
			public DbType DbType{get{return mDbType;}}
			public object RealNullValue {get {return mNullValue;}}
		}

		/// <summary>
		/// Similar to set index, except it takes integeres, which are much faster
		/// than FieldInfo objects to grab it, because the integers can be grabbed
		/// directly from the query string without the overhead of the FieldInfo
		/// grabbing it.
		///
		/// This is allocated in the actual stream for use throughout the persisting.
		/// </summary>
		private int [] mFieldIndex = null;

		/// <summary>
		/// resets the lookup of the columns in the database for this type.
		/// This is useful because it is possible for someone to change
		/// the columns in the query string, which will not work because
		/// the hashlookup will be incorrect
		/// </summary>
		public void ClearFieldIndex ()
		{
			mFieldIndex = null; // reset it.
		}

        public bool IsProcCall { get; private set; }

        public bool UpdateOnly { get; private set; }

		public int GetFieldIndex (int mapIndex)
		{
			if ((mFieldIndex == null) || (mFieldIndex.Length != this.Count))
			{
				mFieldIndex = new int [Count];
				for (int i=0; i<this.Count; i++)
					mFieldIndex [i] = DEFINITIONS.NOT_INITIALIZED;
			}
			return mFieldIndex [mapIndex];
		}

		/// <summary>
		/// sets the lookup when reading a data object.
		/// </summary>
		/// <param name="mapIndex"></param>
		/// <param name="fieldIndex"></param>
		public void SetFieldIndex (int mapIndex, int fieldIndex)
		{
			if ((mFieldIndex == null) || (mFieldIndex.Length != this.Count))
			{
				mFieldIndex = new int [Count];
				for (int i=0; i<this.Count; i++)
					mFieldIndex [i] = DEFINITIONS.NOT_INITIALIZED;
			}
			mFieldIndex [mapIndex] = fieldIndex;
		}

		public bool SkipField(string fieldName)
		{
			return mSkipList.ContainsKey(fieldName);
		}

		public void MarkForSkip (string fieldName)
		{
			mSkipList[fieldName] = null;
		}

		/// <summary>
		/// used to obtain some Parent/Child Mappings specified during the definition process.
		/// </summary>
		public InheritMapAttribute [] InheritanceMaps
		{
			get	{return mInheritanceMaps;}
		}

		/// <summary>
		/// points to the attribute if this map is database serializable.
		/// </summary>
		public bool IsDatabaseSerializable {get {return mIsDatabaseSerializable;}}

		public Type MapType {get{return mType;}}
		public string PersistanceName{get{return mPersistanceName;}}
		public bool UseChildTableName {get {return mUseChildTableName;}}

		/// <summary>
		/// returns all of the Map objects for this TypeMap
		/// </summary>
		public Map this[int index]
		{
			get
			{
				return (Map) InnerList[index];
			}
		}

		public Map this[string fieldName]
		{
			get
			{
				return (Map) mLookup[fieldName.ToLower()];
			}
		}
		
		public Map GetByFieldName(string fieldName)
		{
			return (Map) mLookupByFieldName[fieldName];
		}
       
		/// <summary>
		/// I just fudge a data row based on this, because
		/// if I don't then reading/writing the cache is non-type safe.
		/// This is better.
		/// </summary>
		/// <returns></returns>
		public DataTable CreateDataTable()
		{
			if (mDataTable == null)
			{
				mDataTable = new DataTable();
				// Make the columns
				for (int i=0; i<Count;i++)
					if (!this[i].DatabaseInfo.ReadOnly)
						mDataTable.Columns.Add(this[i].DatabaseInfo.FieldName, 
							this[i].FieldInfo.FieldType);
			}
			return mDataTable.Clone();
		}
		
		/// <summary>
		/// This is a special thing we do for arrays and lists, because we do not know what the columns 
		/// are in the table we are pulling.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public string ConstructSelectStatement (IDbConnection connection, string tableName)
		{
			bool wasOpen = connection.State == ConnectionState.Open;
			
			if (!wasOpen) connection.Open();
			

			StringBuilder sql = new StringBuilder("SELECT ");
			using (IDbCommand cmd = connection.CreateCommand())
			{
				cmd.CommandText = "SELECT * FROM " + tableName + " where 1=2";	//I just want the names
				using(IDataReader rdr = cmd.ExecuteReader())
				{
					// execute rdr just to get the columns
					rdr.Read(); 
					// foreach of the columsn, build the criteria to pull the data out
					for (int i=0; i < rdr.FieldCount; i++)
						// get teh name, and see if it exists in the mapping.  If it does, let us pull it out. 		
						if (this[rdr.GetName(i)] != null)
							sql.Append(rdr.GetName(i) + ",");
				}
			}
			// removes the last character which should be the last comma
			sql.Remove(sql.Length-1, 1);
			sql.Append(" FROM " + tableName);
			
			if (!wasOpen) connection.Close();

			return sql.ToString();
		}

		public string [] TableNames
		{
			get{return mTableNames;}
		}

		private void AddFieldsForType (Type type)
		{
			foreach (FieldInfo info in GetAllFields(type))
			{

				object [] attrs = info.GetCustomAttributes(typeof(FieldMapAttribute), true);
				this.AddFieldForFieldInfo (info, attrs);
			}
		}

		private void AddFieldForFieldInfo(FieldInfo info, object [] attributes)
		{
			for (int i=0;i<attributes.Length;i++)
			{
				FieldMapAttribute attr = (FieldMapAttribute) attributes[i];
				if (attr.PersistanceName == mPersistanceName)
				{
					TypeMap.Map map = new TypeMap.Map (info, attr);
					InnerList.Add (map);
					mLookupByFieldName.Add (info.Name, map);
					if (!map.DatabaseInfo.ReadOnly)
						mLookup.Add(map.DatabaseInfo.FieldName.ToLower(), map);
					break;
				}
			}
		}

		private FieldInfo [] GetAllFields (Type source)
		{
			// This is so the parent object overrides will be picked up.
			ArrayList list = new ArrayList();
			while ((source != null) && (source != typeof(object)))
			{
				FieldInfo [] fields = source.GetFields(FieldMapAttribute.BINDING_FLAGS);
				// Need to only add the ones whose declaring type is the source type.
				for (int i=0; i<fields.Length; i++)
					if (fields[i].DeclaringType == source)
						list.Add (fields [i]);
				if (!mUseInheritedMappings) source = typeof(object);
				source = source.BaseType;
			}
			return (FieldInfo []) list.ToArray(typeof(FieldInfo));
		}
	}
}
