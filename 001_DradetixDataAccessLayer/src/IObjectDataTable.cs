/*
 * Table-style access to objects, addressing cells by row index and by property name or position.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IObjectDataTable
	{
		string[] GetPropertyNames();
		object this[int index, string name] {get;set;}
		object this[int index, int propertyIndex] {get;set;}
		object Row (int index);
		int IndexOf (object row); 
	}
}
