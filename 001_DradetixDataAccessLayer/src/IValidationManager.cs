namespace Dradetix.DataAccessLayer
{
	public interface IValidationManager
	{
		void AddValidater( params IValidater[] validaters );
		bool Validate( IValidatable entity );
		bool Validate( ObjectDataSet changes );
		bool Validate( ListChangedResults changes );
		IValidatable[] GetErrors( ListChangedResults changes );
		IValidatable[] GetErrors( ObjectDataSet changes );
	}
}
