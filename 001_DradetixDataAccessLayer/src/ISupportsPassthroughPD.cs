namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for ISupportsPassthroughPD.
	/// </summary>
	public interface  ISupportsPassthroughPD
	{
		object			GetValue(string aPropertyName);
		void			SetValue(string aPropertyName, object aValue);
	}
}
