/*
 * Links each DataRow to the object it was filled from. After an update, GetErrors reports every
 * row with HasErrors as an IObjectError that names the object, the object field mapped to the
 * failing column, and the message; rows without errors give nothing.
 */
using System;
using System.Data;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public class ObjectErrorCollection
	{
		[Serializable]
		private class ObjectError : IObjectError
		{
			private string mMessage;
			private string mFieldName;
			private object mEntity;

			/// <summary>
			/// Starts from the row-level error. If any column has an error, the first such column's
			/// message replaces it, and that column name is translated to the entity's field name.
			/// With no column errors, FieldName stays empty.
			/// </summary>
			public ObjectError( DataRow row, object entity )
			{
				mEntity = entity;
				mMessage = row.RowError;
				mFieldName = "";
				for( int i = 0; i < row.Table.Columns.Count; i++ )
				{
					if( row.GetColumnError( i ) != "" )
					{
						mMessage = row.GetColumnError( i );
						string fieldName = row.Table.Columns[ i ].ColumnName;

						mFieldName = FieldMapAttribute.ObjectFieldFromDataField( fieldName, mEntity.GetType() ); 
						return;
					}
				}
			}

			public string Message
			{
				get{ return mMessage; }
			}
			public string FieldName
			{
				get{ return mFieldName; }
			}
			public object Entity
			{
				get{ return mEntity; }
			}

			public override string ToString()
			{
				return string.Format( "{0} on field: '{1}' \n {2}", mEntity.GetType().Name, mFieldName, mMessage );
			}
		}
		private Hashtable mDictionary;
		public ObjectErrorCollection()
		{
			mDictionary = new Hashtable();
		}

		public void Add( DataRow row, object associatedObject )
		{
			// Hashtable.Add throws if the same row is registered twice.
			mDictionary.Add( row, associatedObject );
		}

		public IObjectError[] GetErrors()
		{
			ArrayList errors = new ArrayList();
			foreach( DataRow row in mDictionary.Keys )
				if( row.HasErrors )
					errors.Add( new ObjectError( row, mDictionary[ row ] ) );
			return (IObjectError[]) errors.ToArray( typeof( IObjectError ) );
		}
	}
}
