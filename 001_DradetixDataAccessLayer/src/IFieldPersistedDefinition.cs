using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Represents a single field definition.
	/// </summary>
	public interface IFieldPersistedDefinition
	{
		/// <summary>
		/// Teh name of the field in the database.
		/// </summary>
		string FieldInTable {get;set;}
		/// <summary>
		/// The variable's name, used to relate this definition to an actual property.
		/// </summary>
		string VariableName {get;}
		/// <summary>
		/// Indicates whether a field needs to be persisted.
		/// </summary>
		bool Ignored {set;get;}
		/// <summary>
		/// Indicates whether a field cannot be modified.
		/// </summary>
		bool ReadOnly {set;get;}
		/// <summary>
		/// If the field value happens to be null upon database submit, it will use this value instead.
		/// </summary>
		string NullEquivalent {set;get;}
		/// <summary>
		/// The definition collection to which this object belongs.
		/// </summary>
		IFieldPersistedDefinitionCollection Owner {get;}
		/// <summary>
		/// The type on which the field was defined (if any), or null if it was not defined. 
		/// </summary>
		Type DefiningType {get;}
		/// <summary>
		/// If a value hasn't been explcitly defined, this property will return false.
		/// </summary>
		bool IsNullValueDefined{get;}
	}
}
