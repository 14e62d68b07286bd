/*
 * A name paired with a changeable value of any type.
 */
namespace Dradetix.DataAccessLayer
{
	public interface INameValue
	{
		string		Name {get;}
		object		Value {get;set;}
	}
}
