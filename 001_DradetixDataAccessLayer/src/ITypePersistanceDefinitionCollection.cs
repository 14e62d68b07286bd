using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public interface ITypePersistanceDefinitionCollection : IEnumerable
	{
		bool IsDefined( Type persistedType );
		ITypePersistanceDefinition this[ Type persistedType ] { get; }
	}
}
