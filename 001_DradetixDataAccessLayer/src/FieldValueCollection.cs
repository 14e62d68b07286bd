/*
 * Holds named value series read from and written to a small XML format. The format has a values
 * root with one field element per series, each with name, isNumeric and count attributes and data
 * children that carry index and value. FieldValue stores each series as either a double array or a
 * string array, chosen by isNumeric. Each series can be reached by position through the inner list
 * and by name through the hashtable. Load appends to what is already held, so a repeated name
 * stays twice in the list while the name lookup points to the later entry.
 */
using System;
using System.Collections;
using System.Xml;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for FieldValueCollection.
	/// </summary>
	public class FieldValueCollection
	: System.Collections.CollectionBase, IFieldValueCollection
	{
		private Hashtable		mLookup;

		public FieldValueCollection()
		{
			mLookup = new Hashtable();
		}

		/// <summary>
		/// File.Open in Open mode throws if the file is missing, and the finally block closes the
		/// stream even when parsing fails.
		/// </summary>
		public FieldValueCollection(string fileName) : this()
		{
			System.IO.FileStream fs = System.IO.File.Open(fileName, System.IO.FileMode.Open);

			try
			{
				Load (fs);
			}
			finally
			{
				fs.Close();
			}
		}


		public void Load(System.IO.Stream stream)
		{
			XmlDocument doc = new XmlDocument();
			// With a null resolver the document does not fetch external resources such as DTDs
			// while loading.
			doc.XmlResolver = null;
			doc.Load (stream);

			foreach(XmlElement field in doc.SelectNodes("/values/field"))
			{
				FieldValue fv = new FieldValue(field);
				InnerList.Add (fv);
				mLookup [fv.Name] = fv;
			}
		}

		public void Save (System.IO.Stream stream)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement ("values");
			doc.AppendChild(root);

			foreach (IFieldValue fieldValue in InnerList)
				fieldValue.ToXmlNode (root);

			doc.Save (stream);
		}

		public void Save(string fileName)
		{
			System.IO.FileStream fs = System.IO.File.Create(fileName);
			try
			{
				Save(fs);
			}
			finally
			{
				fs.Close();
			}
		}

		public IFieldValue this[int index] {get {return (IFieldValue)InnerList[index];}}
		/// <summary>
		/// An unknown name returns null, because a Hashtable yields null for a missing key.
		/// </summary>
		public IFieldValue this[string name] {get {return (IFieldValue)mLookup[name];}}

		public string[] GetFieldNames()
		{
			// Names come from the lookup, so a repeated name appears once, in hashtable order
			// rather than list order.
			string[] names = new string [mLookup.Count];
			mLookup.Keys.CopyTo (names, 0);
			return names;
		}

		protected virtual void Add(IFieldValue fieldValue)
		{
			InnerList.Add(fieldValue);
			mLookup[fieldValue.Name] = fieldValue;
		}

		/// <summary>
		/// Summary description for FieldValue.
		/// </summary>
		class FieldValue : IFieldValue
		{
			private string		mName;
			private bool		mIsNumeric;
			private double[]	mValues = EMPTY_VALUES;
			private string[]	mStringValues = EMPTY_STRING_VALUE;

			public FieldValue (XmlElement parent)
			{
				mName = parent.GetAttribute ("name");
				// Save writes "True" and the lowercasing turns it back into "true" on load; any
				// other text makes the series a string series.
				mIsNumeric = parent.GetAttribute ("isNumeric").ToLower() == "true";
				// The count attribute sizes the array. Data elements can come in any order, an
				// index at or past count throws, and slots with no data stay 0 or null.
				int count = Convert.ToInt32 (parent.GetAttribute ("count"));

				if (mIsNumeric)
					mValues = new double[count];
				else
					mStringValues = new string[count];

				foreach(XmlElement xml in parent.SelectNodes ("data"))
				{
					string data = xml.GetAttribute ("value");
					int index = Convert.ToInt32 (xml.GetAttribute ("index"));
					
					if (mIsNumeric)
					{
						if (data.ToLower() == "nan")
							mValues [index] = double.NaN;
						else
							mValues [index] = Convert.ToDouble (data);
					}
						
					else
						mStringValues [index] = data;
				}
			}

			public string Name
			{get {return mName;}}

			public void ToXmlNode (XmlNode parent)
			{
				XmlElement fieldValue = parent.AppendChild(parent.OwnerDocument.CreateElement("field")) as XmlElement;
				fieldValue.SetAttribute ("name", mName);
				fieldValue.SetAttribute ("isNumeric", mIsNumeric.ToString());
				fieldValue.SetAttribute ("count", Count.ToString());

				for (int index = 0; index < Count; index++)
				{
					XmlElement data = fieldValue.AppendChild(fieldValue.OwnerDocument.CreateElement("data")) as XmlElement;
					data.SetAttribute ("index", index.ToString());
					data.SetAttribute ("value", mIsNumeric ? mValues[index].ToString() : mStringValues[index]);
				}
			}

			/// <summary>
			/// Count is the length of the active array; for a numeric series that is mValues, and
			/// the unused string array stays empty.
			/// </summary>
			public int Count
			{
				get 
				{
					if (mIsNumeric)
						return mValues.Length;
					else
						return mStringValues.Length;
				}
			}

			public bool IsNumeric
			{get {return mIsNumeric;}}

			public string GetStringValue(int index)
			{
				return mStringValues[index];
			}

			public double GetNumericValue(int index)
			{
				return mValues[index];
			}
	
			public void SetValue(int index, object newValue)
			{
				if (mIsNumeric)
					mValues[index] = (double)Convert.ChangeType (newValue, typeof(double));
				else
					mStringValues [index] = newValue.ToString();
			}

			private static readonly double[]	EMPTY_VALUES = new double[0];
			private static readonly string[]	EMPTY_STRING_VALUE = new string[0];
	
		}
	}
}
