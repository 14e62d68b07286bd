/*
 * Lets a data-binding layer read and write a value reached through a dotted property path, such as
 * "Items.Name", on objects of one given type. The constructor resolves every path segment once
 * into a PropertyInfo chain. GetValue and SetValue then walk that chain on each call. Only the
 * first segment may be an array element or an indexed property; every later segment is read as a
 * plain property. The remaining members report the path's name, writability, final type and
 * whether that type is comparable.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace Dradetix.DataAccessLayer
{
    /// <summary>
    /// Assumptions:  
    /// -The first element in a collection is a valid one for reflection traversal
    /// -if the propertyName refers to any path greater than 2, assume that all preceding values in the path
    /// are class instances not arrays or indexers (e.g. x.y.z[0] is ok, x[0].y.z is not ok)
    /// </summary>
    internal class CustomProperty
    {
        /// <summary>
        /// Set from the first segment only: the first property's type is an array, so the stored
        /// integer index picks an element from it.
        /// </summary>
        bool mIsArray;
        /// <summary>
        /// The raw index as passed in; it is used as the argument to an indexed first property.
        /// </summary>
        object mIndexer;
        /// <summary>
        /// One resolved property per dotted segment, in path order.
        /// </summary>
        PropertyInfo[] mProperty;
        /// <summary>
        /// Same index unboxed to int, used only for array access.
        /// </summary>
        int mIntegerIndexer;
        string mName;
        /// <summary>
        /// The first property takes index parameters, like a C# indexer.
        /// </summary>
        bool mIsIndexer;

        public CustomProperty(string name, object indexer, Type objectType, string propertyName)
        {
            // Example: "Items.Name" on a type whose Items is Foo[] resolves Items on the object
            // type, then Name on Foo, because the array's element type replaces the array type
            // after segment 0.
            string[] properties = propertyName.Split('.');
            mProperty = new PropertyInfo[properties.Length];
            Type currentType = objectType;
            for (int i = 0; i < properties.Length; i++)
            {
                // Non-public instance properties are found as well as public ones. A segment
                // missing from currentType leaves null here, and the next line or loop step then
                // fails.
                mProperty[i] =
                    currentType.GetProperty(properties[i],
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance
                    );
                // These flags are recomputed every pass but always from segment 0, so only the
                // head of the path can be an array or indexer.
                mIsArray = mProperty[0].PropertyType.IsArray;
                mIsIndexer = mProperty[0].GetIndexParameters().Length != 0;
                if (mIsArray && i == 0)
                    currentType = mProperty[i].PropertyType.GetElementType();
                else
                    currentType = mProperty[i].PropertyType;
            }
            // For an array path the indexer must be a boxed int, or this cast throws.
            if (mIsArray)
                mIntegerIndexer = (int)indexer;
            mIndexer = indexer;
            mName = name;
        }

        /// <summary>
        /// Resolves the head segment using the array index, the indexer argument or no index, then
        /// feeds each result into the next property's getter.
        /// </summary>
        public object GetValue(object component)
        {
            object val;
            // The array is read through IList so that any array type can be indexed by position.
            if (mIsArray)
                val = ((IList)mProperty[0].GetValue(component, null))[mIntegerIndexer];
            else if (mIsIndexer)
                val = mProperty[0].GetValue(component, new object[] { mIndexer });
            else
                val = mProperty[0].GetValue(component, null);

            // Segments after the first are always read without index arguments.
            for (int i = 1; i < mProperty.Length; i++)
                val = mProperty[i].GetValue(val, null);
            return val;
        }

        /// <summary>
        /// Walks to the object that owns the last segment, then assigns newValue there.
        /// </summary>
        public void SetValue(object component, object newValue)
        {
            object val;
            Array arr = null;
            if (mIsArray)
            {
                arr = (Array)mProperty[0].GetValue(component, null);
                val = arr.GetValue(mIntegerIndexer);

            }
            else if (mIsIndexer)
                val = mProperty[0].GetValue(component, new object[] { mIndexer });
            else
                val = mProperty[0].GetValue(component, null);

            // Stops one short of the end, so val ends as the parent of the final property. With
            // two segments the loop does nothing and val is the head value.
            for (int i = 1; i < mProperty.Length - 1; i++)
                val = mProperty[i].GetValue(val, null);
            // A single-segment path writes straight into the array slot, through the indexed
            // property, or onto the component itself.
            if (mProperty.Length == 1)
            {
                if (mIsArray)
                    arr.SetValue(newValue, mIntegerIndexer);
                else if (mIsIndexer)
                {
                    mProperty[mProperty.Length - 1].SetValue(component, newValue, new object[] { mIndexer });
                }
                else
                    mProperty[mProperty.Length - 1].SetValue(component, newValue, null);
            }
            else
            {

                try
                {
                    // Multi-segment paths set only the last property, on the parent object reached
                    // above.
                    mProperty[mProperty.Length - 1].SetValue(val, newValue, null);
                }
                catch (Exception ex)
                {
                    // The failure is traced before it is rethrown to the caller.
                    Trace.WriteLine(ex.ToString());
                    throw ex;
                }
            }

        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        public bool IsArray
        {
            get
            {
                return mIsArray;
            }
        }

        public object Indexer
        {
            get
            {
                return mIndexer;
            }
        }

        public PropertyInfo[] Property
        {
            get
            {
                return mProperty;
            }
        }

        public bool ReadOnly
        {
            get
            {
                // Array paths count as writable even without a setter, because writes go into the
                // array rather than through the property.
                return !mProperty[mProperty.Length - 1].CanWrite && !mIsArray;
            }
        }

        public Type PropertyType
        {
            get
            {
                // A one-segment array path exposes the element type, for example int for an int[]
                // property.
                if (mIsArray && mProperty.Length == 1)
                    return mProperty[0].PropertyType.GetElementType();
                else
                    return mProperty[mProperty.Length - 1].PropertyType;


            }
        }


		
        public bool IsComparable
        {
            get
            {
                // The interface is looked up by name, ignoring case.
                return PropertyType.GetInterface("IComparable", true) != null;
            }
        }

    }
}
