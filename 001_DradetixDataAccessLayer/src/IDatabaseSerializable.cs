namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IDatabaseSerializable.
	/// </summary>
	public interface IDatabaseSerializable
	{
		bool SetFieldValue(string fieldName, object value);
	}
}
