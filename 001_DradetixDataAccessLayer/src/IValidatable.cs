namespace Dradetix.DataAccessLayer
{
	public interface IValidatable
	{
		void Clear();
		bool AutoRemove { get; set; }
		bool HasErrros { get; }
		void LogError( string error );
		void LogError( string error, string field );
		void LogError( string error, string field, ErrorSeverity severity );
		bool HasErrors( ErrorSeverity severity );
	}
}
