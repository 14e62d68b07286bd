namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for ISerializationCallback.
	/// </summary>
	public interface ISerializationCallback
	{
		void OnSerialize ();
	}
}
