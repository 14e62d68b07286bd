/*
 * Acts as a bindable column whose value may sit on an object nested inside the row. Predecessor
 * descriptors are applied in order to reach that object. Then either a wrapped standard descriptor
 * or a CustomProperty path reads or writes the value. After each write the owning ObjectDataTable
 * is told which object changed.
 */
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
    internal class ObjectDataTablePD : PropertyDescriptorBase
    {

        PropertyDescriptor[] mPredecessors;
        PropertyDescriptor mDefaultDescriptor = null;
        CustomProperty mCustomProperty = null;
        ObjectDataTable mOwner;
        string mPrefix;

        /// <summary>
        /// The column name is prefix plus the wrapped descriptor's name. This constructor leaves
        /// mPrefix null, so Prefix returns null for wrapped descriptors.
        /// </summary>
        protected internal ObjectDataTablePD(PropertyDescriptor pd, string prefix, PropertyDescriptor[] predecessors, ObjectDataTable owner)
            : base(prefix + pd.Name, pd.IsReadOnly, pd.ComponentType, pd.PropertyType)
        {
            mDefaultDescriptor = pd;
            mOwner = owner;
            mPredecessors = predecessors;
        }

        public ObjectDataTablePD(CustomProperty cp, ObjectDataTable owner)
            : this(cp, "", null, owner)
        {
        }

        /// <summary>
        /// The component type is reported as CustomProperty, not as the row type.
        /// </summary>
        public ObjectDataTablePD(CustomProperty cp, string prefix, PropertyDescriptor[] predecessors, ObjectDataTable owner)
            : base(prefix + cp.Name, cp.ReadOnly, typeof(CustomProperty), cp.PropertyType)
        {
            mCustomProperty = cp;
            mOwner = owner;
            mPrefix = prefix;
            mPredecessors = predecessors;
        }

        public override object GetValue(object component)
        {
            // Example: with predecessors [A, B], the value is read from row.A.B.
            if (mPredecessors != null)
            {
                for (int i = 0; i < mPredecessors.Length; i++)
                    component = mPredecessors[i].GetValue(component);
            }

            // Exactly one of the two sources is set, depending on the constructor used.
            if (mCustomProperty == null)
                return mDefaultDescriptor.GetValue(component);
            else
                return mCustomProperty.GetValue(component);
        }

        public override void SetValue(object component, object newValue)
        {
            // Walks the same chain as GetValue, so the write lands on the nested object.
            if (mPredecessors != null)
            {
                for (int i = 0; i < mPredecessors.Length; i++)
                    component = mPredecessors[i].GetValue(component);
            }

            if (mCustomProperty == null)
                mDefaultDescriptor.SetValue(component, newValue);
            else
                mCustomProperty.SetValue(component, newValue);
            // The owner receives the nested object reached through the predecessors, not the
            // original row.
            mOwner.DoListChangeNotify(component);
        }

        public string Prefix
        {
            get
            {
                return mPrefix;
            }
        }
    }
}
