/*
 * Holds one named parameter's type name and its array of values.
 */
namespace Dradetix.DataAccessLayer
{
	public class ProcParameter
	{
		public ProcParameter()
		{
		}

		public string TypeName { get; set; }
		public object[] Data { get; set; }
		public string ParamName { get; set; }
	}
}
