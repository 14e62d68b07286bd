namespace Dradetix.DataAccessLayer
{
	public interface IKeyedObject
	{
		int KeyGetHashCode();
		bool KeyEquals( object other );
	}
}
