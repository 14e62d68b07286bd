/*
 * Passes a handler the type to create and the data record to fill it from. The handler places the
 * built object in Result, which starts as null.
 */
using System;
using System.Data;

namespace Dradetix.DataAccessLayer
{
	public delegate void TypeFactoryEventHandler( object sender, TypeFactoryEventArgs e );

	public class TypeFactoryEventArgs: System.EventArgs
	{
		private Type mType;
		private IDataRecord mDataRecord;
		private object mResult;
		public TypeFactoryEventArgs( Type type, IDataRecord dataRecord )
		{
			mType = type;
			mDataRecord = dataRecord;
			mResult = null;
		}

		public Type FactoryType{ get{ return mType; } }
		public IDataRecord DataRecord{ get{ return mDataRecord; } }

		public object Result{ get{ return mResult; } set{ mResult = value; } }
	}
}
