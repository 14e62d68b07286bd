namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Implemented by classes that define their own custom properties.
	/// </summary>
	public interface ICustomizableProperties
	{
		void DefineCustomProperties (CustomPropertyCollection bag);
	}
}
