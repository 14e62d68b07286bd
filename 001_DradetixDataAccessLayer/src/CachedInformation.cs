/*
 * Builds each table's SELECT statement once through the TypeMap and then reuses it from a cache.
 * The cache key is the lower-cased table name, so "Orders" and "ORDERS" share one cached
 * statement.
 */
using System;
using System.Collections;
using System.Data;

namespace Dradetix.DataAccessLayer
{
	public class CachedInformation
	{
		private TypeMap mMap;
		private System.Collections.Hashtable mSelectStatements;
		public CachedInformation( TypeMap map )
		{
			mMap = map;
			mSelectStatements = new Hashtable();
		}

		public TypeMap Map{ get{ return mMap; } }

		public string GetSelectStatement( string tableName, IDbConnection connection )
		{
			string sql = (string) mSelectStatements[ tableName.ToLower() ];
			if( sql == null )
			{
				sql = mMap.ConstructSelectStatement( connection, tableName );
				mSelectStatements.Add( tableName.ToLower(), sql );
			}
			return sql;
		}
	}
}
