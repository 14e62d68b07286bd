using System.Data;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IDBConnectionFactoryParameterAdjustment.
	/// </summary>
	public interface IDBConnectionFactoryParameterAdjustment : IDBConnectionFactory
	{
		void AdjustParameter(IDataParameter parameter, FieldMapAttribute fieldInfo);
	}
}
