/*
 * An ordered collection of name and value pairs, readable by position or by name, with Add
 * overloads returning an int.
 */
namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for INameValueCollection.
	/// </summary>
	public interface INameValueCollection : System.Collections.ICollection
	{
		INameValue this [int index] {get;}
		INameValue this [string name] {get;}

		int Add(string name);
		int Add(string name, object itemValue);
		INameValue[] ToArray();
	}
}
