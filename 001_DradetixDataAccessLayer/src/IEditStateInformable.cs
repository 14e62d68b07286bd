/*
 * Editable objects that raise EditStateChanged with a begin, cancel or end edit state.
 */
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
	public enum ObjectEditState
	{
		BeginEdit,
		CancelEdit,
		EndEdit
	}

	public delegate void EditStateChangedHandler (object sender, ObjectEditState state);

	public interface IEditStateInformable : IEditableObject
	{
		event EditStateChangedHandler	EditStateChanged;
	}
}
