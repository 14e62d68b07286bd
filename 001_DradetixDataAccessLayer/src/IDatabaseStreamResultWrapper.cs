using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	public interface IDatabaseStreamResultWrapper : IEnumerable<object[]>
	{
		int	Length {get;}
		object[] this[int index] {get;}
		IDatabaseStreamCollectionObject	GetCollection(int index);
	}
}
