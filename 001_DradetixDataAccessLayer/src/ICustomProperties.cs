/*
 * A named bag of values, readable and writable by name.
 */
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public interface ICustomProperties : ICollection
	{
		object	this [string name] {get;set;}
		string[] GetNames ();
		void Add(string aName, object aValue);
	}
}
