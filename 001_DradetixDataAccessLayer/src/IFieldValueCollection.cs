/*
 * Value series reachable by position or by name, plus their names.
 */
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public interface IFieldValueCollection : ICollection
	{
		IFieldValue this[int index] {get;}
		IFieldValue this[string name] {get;}
		string[] GetFieldNames ();
	}
}
