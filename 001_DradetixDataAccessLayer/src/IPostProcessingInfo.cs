using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Describes the partcular stored procedure information to be run after a specific table.
	/// </summary>
	public interface IPostProcessingInfo
	{
		/// <summary>
		/// The class type.
		/// </summary>
		Type ClassType {get;}
		/// <summary>
		/// The table name.
		/// </summary>
		string TableName {get;}

		/// <summary>
		/// Adds a parameter to be passed to the stored procedure.
		/// </summary>
		/// <param name="columnName"></param>
		void AddParameter (string columnName);
		/// <summary>
		/// Generates a parameter listing based on the target passed in.
		/// </summary>
		/// <param name="target"></param>
		/// <returns></returns>
		string GetFieldParams (object target);
		/// <summary>
		/// Generates a SQL statement for the given target based on information currenlty stored.
		/// </summary>
		/// <param name="target"></param>
		/// <returns></returns>
		string GetSqlStatement (object target);
	}
}
