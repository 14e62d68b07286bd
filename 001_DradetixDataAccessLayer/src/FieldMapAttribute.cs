/*
 * Attributes that tie instance fields, or properties through PropertyMapAttribute, to database
 * columns under a named persistance, with an optional value standing for a database null. TypeMap
 * reads them by reflection and keeps for each field only the attribute whose PersistanceName
 * equals its own. FromDefinition builds one from an IFieldPersistedDefinition instead, and
 * ObjectFieldFromDataField maps a column name back to a field.
 */
using System;
using System.Reflection;

namespace Dradetix.DataAccessLayer
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple=false)]
	public class PropertyMapAttribute : FieldMapAttribute
	{
		private string mVariableName ;
		public PropertyMapAttribute(string fieldName,  string variableName) : base (fieldName)
		{
			mVariableName = variableName;
		}
		public PropertyMapAttribute (string fieldName, string variableName, object nullValue) : base (fieldName, nullValue)
		{
			mVariableName = variableName;
		}
		public string VariableName
		{
			get{return mVariableName;}
		}
	}

	/// <summary>
	/// Do not use this attribute to specify Key information.  Use the KeyAttribute
	/// instead.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple=true)]
	public class FieldMapAttribute : Attribute
	{
		/// <summary>
		/// Scans every instance field of objectType, public or not. For the first attribute whose
		/// FieldName matches dataFieldName ignoring case, it returns that attribute's
		/// PublishedName, or the field's own name when PublishedName is empty; for example
		/// "CUST_ID" matches FieldName "cust_id". Returns an empty string when no field matches.
		/// </summary>
		public static string ObjectFieldFromDataField(string dataFieldName, Type objectType)
		{
			foreach (FieldInfo info in objectType.GetFields(FieldMapAttribute.BINDING_FLAGS))
			{
				object [] attributes = info.GetCustomAttributes (typeof(FieldMapAttribute), true);
				foreach (FieldMapAttribute attr in attributes)
				{
					if (string.Compare(dataFieldName, attr.FieldName,true) == 0)
					{
						if (attr.PublishedName == "") return info.Name; return attr.PublishedName;
					}
				}
			}
			return "";
		}

		public static readonly string DEFAULT_PERSIST_NAME = String.Empty;
		public static DateTime NULL_DATE = new DateTime(1900,1,1);

		private string mPublishedName = "";
		private string mPersistanceName;
		private bool mIsLargeString = false;
		private bool mIsTextString = false;
		private int mMaxLength = -1;
		private string mFieldName;
		private object mNullValue;
		private bool mReadOnly;
		/// <summary>
		/// flags for BindingFlags that should be used througout the persistance system
		/// </summary>
		public static readonly BindingFlags BINDING_FLAGS = 
			BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
		
		public FieldMapAttribute( string fieldName) : this (fieldName, null)
		{
		}

		private bool mXmlValidCharsOnly = false;
		private string mXmlInvlalidReplacementChar = String.Empty;
		public FieldMapAttribute(string fieldName, object nullValue)
		{
			mPersistanceName = string.Empty;
			mFieldName = fieldName;
			this.mNullValue = nullValue;
			mReadOnly = false;
			ReadGuidAsString = false;
			AllowNullOnEnums = false;
		}

		/// <summary>
		/// creation of FieldDefinitionMapAttributes during the classfactory.
		/// </summary>
		/// <param name="definition"></param>
		private FieldMapAttribute(IFieldPersistedDefinition definition)
		{
			mPersistanceName = string.Empty;
			mFieldName = definition.FieldInTable;
			// Only a defined null equivalent is carried over; otherwise NullValue stays null, so
			// IsNullValueDefined is false.
			if (definition.IsNullValueDefined)
			{
				mNullValue = definition.NullEquivalent;
			}
			else mNullValue = null;
			mReadOnly = definition.ReadOnly;
			ReadGuidAsString = false;
			AllowNullOnEnums = false;
		}

		public static FieldMapAttribute FromDefinition(IFieldPersistedDefinition definition)
		{
			return new FieldMapAttribute(definition);
		}

		public bool XmlValidCharsOnly
		{
			get{return mXmlValidCharsOnly;}
			set{mXmlValidCharsOnly = value;}
		}
	
		public string XmlInvlalidReplacementChar
		{
			get{return mXmlInvlalidReplacementChar;}
			set{mXmlInvlalidReplacementChar = value;}
		}


        public bool ReadGuidAsString { get; set; }

		public bool IsTextString
		{
			get{return mIsTextString;}
			// Marking a field as text also marks it large, but clearing IsTextString leaves
			// IsLargeString as it was.
			set{mIsTextString = value; if (mIsTextString) IsLargeString = true;}
		}

		public int MaxLength
		{
			get{return mMaxLength;}
			set{mMaxLength = value;}
		}

		public bool IsLargeString
		{
			get {return mIsLargeString;}
			set {mIsLargeString = value;}
		}

		public string PublishedName
		{
			get{return mPublishedName;}
			set{mPublishedName = value;}
		}

		public string PersistanceName
		{
			get{return mPersistanceName;}
			// Lowercased because TypeMap compares this with its own lowercased persistance name
			// using ==, which makes the match case-insensitive.
			set{mPersistanceName = value.ToLower();}
		}

		public string FieldName
		{
			get{return mFieldName;}
		}

		public object NullValue
		{
			get{return mNullValue;}
		}

		public bool IsNullValueDefined
		{
			// A null passed as nullValue therefore means there is no null equivalent; when one is
			// defined, TypeMap.Map converts it to the field's type.
			get{return mNullValue != null;}
		}

		public bool ReadOnly
		{
			// Read-only maps are left out of TypeMap's column lookup and out of the columns of its
			// DataTable.
			get{return mReadOnly;}
			set{mReadOnly = value;}
		}

		public bool AllowNullOnEnums { get; set; }
	}
}
