using System;
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// A simplified property descriptor base class. Makes it easier to inherit
	/// 
	/// </summary>
	[Serializable]
	public abstract class PropertyDescriptorBase :  PropertyDescriptor 
	{
	
		private Type mComponentType;
		private Type mPropertyType;
		private bool mIsReadOnly = false;

		/// <summary>
		/// Copies an existing PropertyDescriptor.
		/// </summary>
		/// <param name="desc"></param>
		protected PropertyDescriptorBase(PropertyDescriptor desc) : base (desc)
		{
			mComponentType = desc.ComponentType;
			mPropertyType = desc.PropertyType;
			mIsReadOnly = desc.IsReadOnly;
		}

		/// <summary>
		/// Initializes default readonly flag
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="componentType"></param>
		/// <param name="propertyType"></param>
		protected PropertyDescriptorBase(string propertyName, Type componentType, Type propertyType) : base(propertyName, null)
		{
			mComponentType = componentType;
			mPropertyType = propertyType;
		}

		/// <summary>
		/// Initializes all properties.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="isReadOnly"></param>
		/// <param name="componentType"></param>
		/// <param name="propertyType"></param>
		protected PropertyDescriptorBase(string propertyName, bool isReadOnly, Type componentType, Type propertyType) : base(propertyName, null)
		{
			mComponentType = componentType;
			mPropertyType = propertyType;
			mIsReadOnly = isReadOnly;
		}
	
		/// <summary>
		/// Determines whether the property is read only.
		/// </summary>
		protected bool ReadOnly
		{
			set {mIsReadOnly = value;}
			get {return mIsReadOnly;}
		}

		//property descriptor members

		/// <summary>
		/// Returns the type of the component.
		/// </summary>
		public override Type ComponentType 
		{
			get { return mComponentType;}
		}

		/// <summary>
		/// Returns true if this property is read-only.
		/// </summary>
		public override bool IsReadOnly 
		{
			get {return mIsReadOnly;}
		}

		/// <summary>
		/// Returns the type of this property.
		/// </summary>
		public override Type PropertyType 
		{
			get {return mPropertyType;}
		}
	
		/// <summary>
		/// In this class, always return false. This is for value types and should be implemented in proxied class.
		/// </summary>
		/// <returns>false</returns>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		/// <summary>
		/// No-op.
		/// </summary>
		/// <param name="component"></param>
		public override void ResetValue(object component)
		{
		
		}

		/// <summary>
		/// Indicates whether value of this property needs to be persisted. In this class,
		/// always returns false.
		/// </summary>
		/// <param name="component"></param>
		/// <returns>false</returns>
		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}
	}
}
