using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// If you specify this attribute on child objects, then the child objects will inherit the mapping 
	/// constructions of the base object.  In other words:
	///
	///	BaseClass.ParentId = field 'BaseClassId' in dbTable 'BaseClassTable'
	///
	/// Therefore, one can go:
	///
	///	[InheritMap("ParentId", "BaseClassId")]
	///	[TableMap("ChildName", "ChildTable")]
	///	class ChildClass : BaseClass
	///	
	/// and then simply map the child-specific entities.  The InheritedMap will automatically setup
	/// the proper mappings in constructing the SQL.
	///
	/// Currently, Deleting a database object will Not work.  Persiting an object will
	/// persist both tables and their proper data.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public class InheritMapAttribute : Attribute
	{
		public static readonly InheritMapAttribute [] EMPTY = new InheritMapAttribute[0];
		private string mParentFieldName;
		private string mDatabaseFieldName;
		public InheritMapAttribute(string parentFieldName, string databaseFieldName)
		{
			mParentFieldName = parentFieldName;
			mDatabaseFieldName = databaseFieldName;
		}

		public string ParentFieldName
		{
			get{return mParentFieldName;}
		}

		public string DatabaseFieldName
		{
			get{return mDatabaseFieldName;}
		}
	}
}
