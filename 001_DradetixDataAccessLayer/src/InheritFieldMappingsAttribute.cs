using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Upon inspecting a class, when determinging the mappings to the database, you can specify whether to
	/// use the mappings that exist in parent classes or not.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
	public class InheritFieldMappingsAttribute : Attribute
	{
		private bool mInheritFieldMappings;

		public InheritFieldMappingsAttribute() : this(true)
		{
		}
		public InheritFieldMappingsAttribute(bool inheritMappings)
		{
			mInheritFieldMappings = inheritMappings;
		}

		public bool InheritFieldMappings
		{
			get{return mInheritFieldMappings;}
		}
	}
}
