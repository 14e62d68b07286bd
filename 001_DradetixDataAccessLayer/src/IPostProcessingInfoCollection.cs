/*
 * Post-processing entries that can be enumerated and indexed by position, class type or table
 * name; each Add pairs a procedure name with a class type or a table name.
 */
using System;
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// The collection IPostProcessingInfo instances.
	/// </summary>
	public interface IPostProcessingInfoCollection : IEnumerable<IPostProcessingInfo>
	{
		int Count {get;}
		IPostProcessingInfo this[int index] {get;}
		IPostProcessingInfo this[Type type] {get;}
		IPostProcessingInfo this[string tableName] {get;}

		IPostProcessingInfo Add(Type classType, string procName);
		IPostProcessingInfo Add(string tableName, string procName);
	}
}
