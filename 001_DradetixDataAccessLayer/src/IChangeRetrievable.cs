/*
 * Reports pending changes and accepts them, all at once or for one row.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IChangeRetrievable
	{
		ListChangedResults GetChanges();
		void	AcceptChanges ();
		void	AcceptChanges (IChangeLogable	row);		
		
	}
}
