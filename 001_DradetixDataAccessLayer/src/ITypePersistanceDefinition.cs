using System;

namespace Dradetix.DataAccessLayer
{
	public interface ITypePersistanceDefinition
	{
		Type PersistedType { get; }
		string TableName { get; set; }
		string PersistedTypeName { get; }
		IFieldPersistedDefinitionCollection Field( Type definingType );
		IFieldPersistedDefinitionCollection[] Fields();
		void LoadDefaultValues();
		void LoadDefaultValues( bool overwriteExistingDefinition );
		IFieldPersistedDefinition[] GetAllFields();
	}
}
