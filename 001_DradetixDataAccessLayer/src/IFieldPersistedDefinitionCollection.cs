using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Collection of field definitions (IFieldPersistedDefinition instances)
	/// </summary>
	public interface IFieldPersistedDefinitionCollection : ICollection
	{
		IFieldPersistedDefinition this[string variableName] {get;}
		IFieldPersistedDefinition[] ToArray();
		bool	IsDefined (string variableName);

		Type DefiningType {get;}
	}
}
