/*
 * Gives access to a change-logging object through ProxyObject.
 */
namespace Dradetix.DataAccessLayer
{
	public interface ISupportsChangeLogable
	{
		IChangeLogable ProxyObject {get;}
	}
}
