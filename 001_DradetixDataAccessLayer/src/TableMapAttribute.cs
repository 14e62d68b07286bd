using System;

namespace Dradetix.DataAccessLayer
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public class TableMapAttribute : Attribute
	{
		private string [] mTableNames;
		private string mPersistanceName;

		public TableMapAttribute(params string [] tableNames)
		{
			mTableNames = tableNames;
			mPersistanceName = string.Empty;
			IsProc = false;
			UpdateOnly = false;
		}
		public string PostProcessProcCall {get; set;}

		public string PersistanceName
		{
			get{return mPersistanceName;}
			set {mPersistanceName = value.ToLower();}
		}

		public string [] TableNames
		{
			get{return mTableNames;}
		}


		public bool IsProc {get; set;}
		/// <summary>
		/// Only useful on stored procedures.  Means only to use this proc when the object is dirty
		/// (new object or modified object).
		/// </summary>
		public bool UpdateOnly {get; set;}
		
	}

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class UseChildTableMap : TableMapAttribute
	{
		public UseChildTableMap() : base(string.Empty)
		{
		}
	}
}
