/*
 * A named series of numeric or string values that can write itself as XML.
 */
using System.Xml;

namespace Dradetix.DataAccessLayer
{
	public interface IFieldValue
	{
		int Count {get;}
		bool IsNumeric {get;}
		string GetStringValue (int index);
		double GetNumericValue (int index);

		string Name {get;}

		void ToXmlNode (XmlNode parent);
		void SetValue(int index, object newValue);
	}
}
