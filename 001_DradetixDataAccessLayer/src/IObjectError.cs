/*
 * An error message tied to an entity and one of its fields.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IObjectError
	{
		string Message {get;}
		string FieldName {get;}
		object Entity {get;}
	}
}
