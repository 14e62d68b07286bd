using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IChangeLogable.
	/// </summary>
	public interface IChangeLogable : ICloneable
	{
		int Token {set;get;}
		bool WasModified (object original);
		bool WasModified (object original, ITypePersistanceDefinition fieldMappings);
	}
}
